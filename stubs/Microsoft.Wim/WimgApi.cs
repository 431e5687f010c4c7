// Stand-in for ManagedWimgApi (Microsoft.Wim over wimgapi.dll): the WimgApi calls the library makes, handed on to wimlib-imagex (Debian wimtools).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Wim
{
    public static class WimgApi
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_REQUEST_ABORTED = 1235;
        private const int ERROR_FUNCTION_FAILED = 1627;
        private static readonly List<WimMessageCallback> Callbacks = new List<WimMessageCallback>();

        public static WimHandle CreateFile(string path, WimFileAccess desiredAccess, WimCreationDisposition creationDisposition,
            WimCreateFileOptions options, WimCompressionType compressionType)
        {
            if (!File.Exists(path))
            {
                throw new Win32Exception(ERROR_FILE_NOT_FOUND, "The system cannot find the file specified: " + path);
            }
            return new WimHandle(path, options.HasFlag(WimCreateFileOptions.Verify));
        }

        public static void SetTemporaryPath(WimHandle wimHandle, string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            }
            Opened(wimHandle).TemporaryPath = path;
        }

        public static WimInfo GetAttributes(WimHandle wimHandle)
        {
            string info = Run("info " + Quote(Opened(wimHandle).Path));
            return new WimInfo(int.Parse(Field(info, @"Image Count:\s*(\d+)")), int.Parse(Field(info, @"Part Number:\s*\d+/(\d+)")));
        }

        public static void SetReferenceFile(WimHandle wimHandle, string path, WimSetReferenceMode mode, WimSetReferenceOptions options)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Could not find the reference file.", path);
            }
            Opened(wimHandle).References.Add(path);
        }

        public static void RegisterMessageCallback(WimMessageCallback messageCallback)
        {
            lock (Callbacks)
            {
                Callbacks.Add(messageCallback);
            }
        }

        public static void UnregisterMessageCallback(WimMessageCallback messageCallback)
        {
            lock (Callbacks)
            {
                Callbacks.Remove(messageCallback);
            }
        }

        public static WimHandle LoadImage(WimHandle wimHandle, int index)
        {
            if (index < 1 || index > GetAttributes(wimHandle).ImageCount)
            {
                throw new Win32Exception(ERROR_INVALID_PARAMETER, "The WIM file has no image " + index + ".");
            }
            return new WimHandle(wimHandle, index);
        }

        public static void ApplyImage(WimHandle imageHandle, string path, WimApplyImageOptions options)
        {
            WimHandle wim = Opened(Opened(imageHandle).Wim);
            var arguments = new StringBuilder("apply " + Quote(wim.Path) + " " + imageHandle.ImageIndex + " " + Quote(path));
            arguments.Append(wim.Verify ? " --check" : string.Empty);
            wim.References.ForEach(r => arguments.Append(" --ref=" + Quote(r)));
            Run(arguments.ToString(), wim.TemporaryPath, line =>
            {
                Match percent = Regex.Match(line, @"\((\d+)%\)");
                return !percent.Success || Notify(WimMessageType.Progress, new WimMessageProgress(int.Parse(percent.Groups[1].Value)));
            });
        }

        private static WimHandle Opened(WimHandle handle)
        {
            if (handle == null || handle.IsClosed)
            {
                throw new ObjectDisposedException(nameof(WimHandle));
            }
            return handle;
        }

        private static bool Notify(WimMessageType messageType, object message)
        {
            WimMessageCallback[] callbacks;
            lock (Callbacks)
            {
                callbacks = Callbacks.ToArray();
            }
            return callbacks.All(callback => callback(messageType, message, null) != WimMessageResult.Abort);
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static string Field(string text, string pattern)
        {
            Match match = Regex.Match(text, pattern);
            if (!match.Success)
            {
                throw new Win32Exception(ERROR_FUNCTION_FAILED, "wimlib-imagex info gave no " + pattern + ": " + text);
            }
            return match.Groups[1].Value;
        }

        private static string Run(string arguments, string temporaryPath = null, Func<string, bool> lineSeen = null)
        {
            var start = new ProcessStartInfo("wimlib-imagex", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (temporaryPath != null)
            {
                start.EnvironmentVariables["TMPDIR"] = temporaryPath;
            }

            using (Process process = Process.Start(start))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                var output = new StringBuilder();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (lineSeen != null && !lineSeen(line))
                    {
                        process.Kill();
                        throw new Win32Exception(ERROR_REQUEST_ABORTED, "The request was aborted.");
                    }
                }
                process.WaitForExit();
                output.Append(errors.Result);
                if (process.ExitCode != 0)
                {
                    throw new Win32Exception(ERROR_FUNCTION_FAILED, "wimlib-imagex " + arguments + " failed with exit code " + process.ExitCode + ": " + output);
                }
                return output.ToString();
            }
        }
    }
}
