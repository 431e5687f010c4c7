/*
 * Runs a list of diskpart commands as a script. It writes the commands one per line to a randomly
 * named file in a SOSDiskpart folder under the temp directory, then starts diskpart with /S on
 * that file and no window. It captures standard output and the exit code, then deletes the script.
 * Success means exit code 0, and any exception is appended to the output text instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace SoltaDor
{
    public static class DiskPartWrapper
    {
        const string module_name = @"SOSDiskpart";
        static string diskpart_cmd = Path.Combine(Environment.SystemDirectory, "diskpart.exe");
        /// <summary>
        /// Same value as ProcessExitCode.NOT_CALLED; exitCode keeps it when an exception occurs
        /// before diskpart exits.
        /// </summary>
        const int NOT_CALLED = -123000;

        public static bool ExecuteCmd(string[] diskpartMountCmds, out int exitCode, out string dumpOutput)
        {
            bool ret = false;
            exitCode = NOT_CALLED;
            dumpOutput = String.Empty;

            try
            {
                string diskpart_file = getTempFileName();
                using (StreamWriter sw = new StreamWriter(diskpart_file))
                {
                    foreach (string oneCmd in diskpartMountCmds)
                    {
                        sw.WriteLine(oneCmd);
                    }
                }

                string arg = "/S \"" + diskpart_file + "\"";
                ProcessStartInfo procS = new ProcessStartInfo()
                {
                    FileName = diskpart_cmd,
                    Arguments = arg,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process procDiskPart = Process.Start(procS))
                {
                    // Output is read to the end before WaitForExit, so a full output pipe cannot
                    // stall diskpart while the caller waits.
                    dumpOutput = procDiskPart.StandardOutput.ReadToEnd();
                    procDiskPart.WaitForExit();
                    exitCode = procDiskPart.ExitCode;
                }
                File.Delete(diskpart_file);

                if (exitCode == 0)
                {
                    ret = true;
                }
            }
            catch (System.Exception e)
            {
                dumpOutput += e;
            }

            return ret;
        }

        private static string getTempFileName()
        {
            // Path.GetTempPath already ends with a backslash, so plain concatenation gives a valid
            // folder path.
            string folder = Path.GetTempPath() + module_name;
            Directory.CreateDirectory(folder);
            return folder + "\\" + Path.GetRandomFileName();
        }
    }
}
