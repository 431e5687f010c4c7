// Stand-in for ManagedDism (Microsoft.Dism over dismapi.dll): reads the images of a WIM file and their product version through wimlib-imagex info (Debian wimtools).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0,
        LogErrorsWarnings = 1,
        LogErrorsWarningsInfo = 2
    }

    public sealed class DismImageInfo
    {
        internal DismImageInfo(Version productVersion)
        {
            ProductVersion = productVersion;
        }

        public Version ProductVersion { get; }
    }

    public sealed class DismImageInfoCollection : ReadOnlyCollection<DismImageInfo>
    {
        internal DismImageInfoCollection(IList<DismImageInfo> images) : base(images)
        {
        }
    }

    public static class DismApi
    {
        private static bool _initialized;

        // The log level chooses what dismapi.dll writes to its own log; the stand-in writes none.
        public static void Initialize(DismLogLevel logLevel)
        {
            if (_initialized)
            {
                throw new InvalidOperationException("DismApi is already initialized.");
            }
            _initialized = true;
        }

        public static void Shutdown()
        {
            _initialized = false;
        }

        public static DismImageInfoCollection GetImageInfo(string imageFilePath)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("DismApi.Initialize must be called first.");
            }
            if (!File.Exists(imageFilePath))
            {
                throw new FileNotFoundException("The image file was not found.", imageFilePath);
            }

            var images = new List<DismImageInfo>();
            foreach (string image in Regex.Split(WimInfo(imageFilePath), @"^(?=Index:)", RegexOptions.Multiline))
            {
                if (image.StartsWith("Index:"))
                {
                    bool hasVersion = Regex.IsMatch(image, "^Major Version:", RegexOptions.Multiline);
                    images.Add(new DismImageInfo(hasVersion ? new Version(Number(image, "Major Version"), Number(image, "Minor Version"),
                        Number(image, "Build"), Number(image, "Service Pack Build")) : null));
                }
            }
            return new DismImageInfoCollection(images);
        }

        private static int Number(string image, string field)
        {
            Match match = Regex.Match(image, "^" + field + @":\s*(\d+)", RegexOptions.Multiline);
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        private static string WimInfo(string imageFilePath)
        {
            var start = new ProcessStartInfo("wimlib-imagex", "info \"" + imageFilePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Win32Exception(1627, "wimlib-imagex info failed with exit code " + process.ExitCode + ": " + errors.Result);
                }
                return output;
            }
        }
    }
}
