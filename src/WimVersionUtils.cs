/*
 * Writes a two-line text file pairing an OS version with the version that DismUtils reports for a
 * WIM file. The two overloads differ only in where the OS version text comes from. Any existing
 * file is deleted first, so the file is replaced rather than appended to. Every exception is
 * logged and swallowed.
 */
using System;
using System.IO;

namespace utilities
{
    public class WimVersionUtils
    {
        public void Collectwimversion(string versionFile, string sourcewimfile)
        {
            try
            {
                LogWrapper.Logger.Debug("Enter Collectwimversion()");

                // The WIM version is looked up before the old file is deleted, so a failing lookup
                // leaves any existing file untouched.
                var wimVersion = DismUtils.Instance.GetWimVersion(sourcewimfile);

                if (File.Exists(versionFile))
                {
                    File.Delete(versionFile);
                }
                using FileStream fs = new FileStream(versionFile, FileMode.OpenOrCreate);
                using StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine("The OS version:" + SystemInfo.GetOsVer());
                // Write rather than WriteLine, so the file has no trailing newline.
                sw.Write("The wim Version:" + wimVersion);
                sw.Flush();
                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Collectwimversion() failed" + ex);
            }
        }

        /// <summary>
        /// Same as the overload above, but the caller supplies the OS version text instead of
        /// SystemInfo.GetOsVer.
        /// </summary>
        public void Collectwimversion(string versionFile, string sourcewimfile, string osVersion)
        {
            try
            {
                LogWrapper.Logger.Debug("Enter Collectwimversion()");

                var wimVersion = DismUtils.Instance.GetWimVersion(sourcewimfile);

                if (File.Exists(versionFile))
                {
                    File.Delete(versionFile);
                }
                using FileStream fs = new FileStream(versionFile, FileMode.OpenOrCreate);
                using StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine("The OS version:" + osVersion);
                sw.Write("The wim Version:" + wimVersion);
                sw.Flush();
                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Collectwimversion() failed" + ex);
            }
        }
    }
}
