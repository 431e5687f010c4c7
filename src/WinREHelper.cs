/*
 * Launches an external tool with a hidden window to register a recovery image directory, and a
 * boot shell link configuration, against a Windows directory. Each method first checks that the
 * tool file and the directories or files it needs exist. If one is missing, it logs an error and
 * returns without running anything. Path arguments go through QuoteArgument, and launch exceptions
 * are logged instead of thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace utilities
{
    public static class WinREHelper
    {
        public static void RegisterWinREToOS(string reangentCPath, string windowsREPath, string windowsPath)
        {
            if (!File.Exists(reangentCPath))
            {
                LogWrapper.Logger.Error("reangentC.exe is not exist");
                return;
            }
            if (!Directory.Exists(windowsREPath))
            {
                LogWrapper.Logger.Error("WinRE Path is not exist");
                return;
            }
            if (!Directory.Exists(windowsPath))
            {
                LogWrapper.Logger.Error("Windows Path is not exist");
                return;
            }

            try
            {
                LogWrapper.Logger.Info("RestoreImage: Re-register the WinRE directory with the OS");
                // The image index is fixed at 1. Both paths are quoted, so they may contain
                // spaces.
                string registerWinRECmd = "/setreimage /path " + QuoteArgument(windowsREPath) + " /index 1 /target " + QuoteArgument(windowsPath);
                LogWrapper.Logger.Info(registerWinRECmd);
                ProcessHelper.LaunchApp(reangentCPath, registerWinRECmd, 0, null, ".", ProcessWindowStyle.Hidden, true, false, false, null);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.ToString());
            }
        }

        public static void RunBootShellLinkCommand(string reangentCPath, string bootMenuFile, string windowsPath)
        {
            if (!File.Exists(reangentCPath))
            {
                LogWrapper.Logger.Error("reangentC.exe is not exist");
                return;
            }

            if (!File.Exists(bootMenuFile))
            {
                LogWrapper.Logger.Error("bootmenu.xml file is not exist");
                return;
            }

            if (!Directory.Exists(windowsPath))
            {
                LogWrapper.Logger.Error("Windows Path is not exist");
                return;
            }

            try
            {
                string command = "/setbootshelllink /configfile " + QuoteArgument(bootMenuFile) + " /target " + QuoteArgument(windowsPath);
                LogWrapper.Logger.Info("RestoreImage: Bootshell Link Command: " + command);
                ProcessHelper.LaunchApp(reangentCPath, command, 0, null, ".", ProcessWindowStyle.Hidden, true, false, false, null);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Doubles any trailing backslashes before appending the closing quote, so that under
        /// Windows command-line parsing they are not read as escaping that quote. Example:
        /// C:\Recovery\ becomes "C:\Recovery\\", which parses back to C:\Recovery\. A null value
        /// throws on value.Length.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            int trailingBackslashes = value.Length - value.TrimEnd('\\').Length;
            return "\"" + value + new string('\\', trailingBackslashes) + "\"";
        }
    }
}
