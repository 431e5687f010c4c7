/*
 * Describes an installed program by name, version and publisher, and checks it against the
 * uninstall entries under the local machine registry. IsUpdateNeeded and IsAppInstalled both walk
 * the subkeys of the Uninstall key and stop at the first entry whose DisplayName matches.
 * IsVersionDowngrade instead gets the installed version from Utils.RetrieveProgVersion. Versions
 * are compared as System.Version values, so version strings must parse as two to four numeric
 * parts.
 */
namespace utilities
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Outside code can set the three values only through the constructors, but IsUpdateNeeded may
    /// rewrite DisplayName on the instance.
    /// </summary>
    public class ProgramInfo
    {
        public string DisplayName { get; private set; }

        public string DisplayVersion { get; private set; }

        public string Publisher { get; private set; }


        public ProgramInfo(string displayName, string displayVersion, string publisher)
        {
            DisplayName = displayName;
            DisplayVersion = displayVersion;
            Publisher = publisher;
        }

        /// <summary>
        /// Copies the three values, so info must not be null.
        /// </summary>
        public ProgramInfo(ProgramInfo info)
            : this(info.DisplayName, info.DisplayVersion, info.Publisher)
        {
        }

        /// <summary>
        /// Returns true unless a matching uninstall entry shows the target version is already in
        /// place. A match needs equal DisplayName and Publisher (ordinal, case-sensitive) and a
        /// non-empty installed version. Only the first match is judged, and if there is none the
        /// result stays true. It reads the 32-bit registry view, which on 64-bit Windows is the
        /// WOW6432Node branch.
        /// </summary>
        public bool IsUpdateNeeded()
        {
            bool retVal = true;
            string displayName;
            string displayVersion;
            string publisher;                        

            using RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using RegistryKey subKey = regKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            String[] subkeyNames = subKey.GetSubKeyNames();
            
            foreach (string subkeyName in subkeyNames)
            {
                using RegistryKey appKey = subKey.OpenSubKey(subkeyName);
                displayName = (string)appKey.GetValue("DisplayName");
                publisher = (string)appKey.GetValue("Publisher");
                displayVersion = (string)appKey.GetValue("DisplayVersion");
                appKey.Close();
                // When the Utils check holds, one exact name has its first word replaced. This
                // changes this instance's DisplayName, so every later loop pass and later call
                // compares against the rewritten name.
                if (Utils.IsCyberel() && DisplayName.StartsWith("Fabrikam "))
                {
                    if (DisplayName.Equals("Fabrikam SupportAssist Remediation"))
                    {
                        DisplayName = "Cyberel" + DisplayName.Substring("Fabrikam".Length);
                    }
                }
                if (DisplayName.Equals(displayName) && Publisher.Equals(publisher) && !string.IsNullOrEmpty(displayVersion))
                {
                    // do not inforce version if new TP should be applied.
                    if (!UpdaterUtils.AllowDowngradeSOS())
                    {
                        // With downgrades not allowed, an installed 1.2.0 against a target of
                        // 1.10.0 compares as lower, so the method returns true. An installed
                        // version equal to or above the target returns false. A malformed version
                        // string makes the Version constructor throw out of this method.
                        var regVer = new Version(displayVersion);
                        var newVer = new Version(DisplayVersion);
                        if (regVer.CompareTo(newVer) < 0)
                        {
                            break;
                        }
                        else
                        {
                            retVal = false;
                            break;
                        }
                    }
                    else
                    {
                        // With downgrades allowed, only a case-insensitive exact string match
                        // counts as up to date. Any other installed version, higher or lower,
                        // needs an update, so "1.10" against "1.10.0" gives true.
                        if (String.Compare(displayVersion, DisplayVersion, true) == 0)
                        {
                            retVal = false;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            subKey.Close();
            regKey.Close();
            return retVal;
        }

        /// <summary>
        /// Returns true only when the recorded version is strictly higher than DisplayVersion, for
        /// example installed 3.1 against a target of 3.0. An empty DisplayVersion, no recorded
        /// version, or any exception such as an unparseable version yields false.
        /// </summary>
        public bool IsVersionDowngrade()
        {
            var ret = false;
            try
            {
                if (!string.IsNullOrEmpty(DisplayVersion))
                {
                    var oldVer = Utils.RetrieveProgVersion(DisplayName, Publisher);
                    if (oldVer != null)
                    {
                        LogWrapper.Logger.Debug("IsUninstallNeeded(): " + oldVer);
                        var regVer = new Version(oldVer);
                        var newVer = new Version(DisplayVersion);
                        if (regVer.CompareTo(newVer) > 0)
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsUninstallNeeded(), exception:" + ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns the first entry in the chosen registry view whose DisplayName matches appName
        /// exactly and case-sensitively. appVer gets that entry's DisplayVersion, or null if the
        /// value is absent.
        /// </summary>
        public static bool IsAppInstalled(string appName, out string appVer, RegistryView regView = RegistryView.Registry32)
        {
            bool retVal = false;
            string displayName;
            string displayVersion = null;
            appVer = null;
            RegistryKey regKey = null;
            RegistryKey subKey = null;
            RegistryKey appKey = null;

            if (string.IsNullOrEmpty(appName))
            {
                return false;
            }

            try
            {
                regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);
                subKey = regKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                String[] subkeyNames = subKey.GetSubKeyNames();



                foreach (string subkeyName in subkeyNames)
                {
                    appKey = subKey.OpenSubKey(subkeyName);
                    try
                    {
                        displayName = (string)appKey.GetValue("DisplayName");
                        // ToString lets a non-string value still be read as text, and the
                        // null-conditional keeps a missing value as null.
                        displayVersion = appKey.GetValue("DisplayVersion")?.ToString();
                        appKey.Close();
                        // Clearing the reference after closing means the catch and finally only
                        // close a key left open by a failure.
                        appKey = null;
                        if (appName.Equals(displayName))
                        {
                            appVer = displayVersion;
                            retVal = true;
                            break;
                        }
                    }
                    catch
                    {
                        // An entry that cannot be read is skipped, and the search goes on with the
                        // next subkey.
                        appKey?.Close();
                    }
                }

                return retVal;
            }
            catch (Exception)
            {
                // A failure outside a single entry, such as a missing Uninstall key, returns the
                // result so far, which is false.
                return retVal;
            }
            finally
            {
                // Errors while closing are swallowed, so cleanup never replaces the returned
                // value.
                try
                {
                    appKey?.Close();
                    subKey?.Close();
                    regKey?.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Yields text such as "DisplayName:App, DisplayVersion:1.0, Publisher:Pub", where null
        /// values append as empty text.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("DisplayName:").Append(DisplayName).Append(", DisplayVersion:").Append(DisplayVersion)
                .Append(", Publisher:").Append(Publisher);
            return sb.ToString();
        }

        public static string GetCurrentProcessFileName()
        {
            using System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
            // Returns the full path of the running executable's main module, or null if it is
            // unavailable. The Process object is disposed on return.
            return p?.MainModule?.FileName;
        }
    }
}
