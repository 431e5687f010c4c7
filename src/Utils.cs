using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace utilities
{
    public static class Utils
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// Cyberel machines say so in the BIOS manufacturer the firmware reports.
        /// </summary>
        public static bool IsCyberel()
        {
            object manufacturer;
            return GetLocalMachineRegistryString(BiosKey, "SystemManufacturer", out manufacturer)
                && manufacturer is string
                && ((string)manufacturer).IndexOf("Cyberel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool GetLocalMachineRegistryString(string keyPath, string valueName, out object value, RegistryView view = RegistryView.Default)
        {
            value = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    value = key?.GetValue(valueName);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetLocalMachineRegistryString(" + keyPath + ", " + valueName + ") exception: " + ex.Message);
            }
            return value != null;
        }

        public static bool SetLocalMachineRegistryKey(string keyPath, string valueName, object value, RegistryValueKind kind, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.CreateSubKey(keyPath))
                {
                    key.SetValue(valueName, kind == RegistryValueKind.String ? Convert.ToString(value) : value, kind);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("SetLocalMachineRegistryKey(" + keyPath + ", " + valueName + ") exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The installer bundle cached for the program of this display name (its Uninstall entry's BundleCachePath).
        /// </summary>
        public static bool GetAppPackageCachePath(string appName, out string cachedPath, RegistryView view)
        {
            cachedPath = FindUninstallValue(appName, null, "BundleCachePath", view);
            return !string.IsNullOrEmpty(cachedPath);
        }

        public static bool DelAppRegistryKey(string appName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey, true))
                {
                    string name = FindUninstallSubKey(uninstall, appName, null);
                    if (name != null)
                    {
                        uninstall.DeleteSubKeyTree(name);
                        LogWrapper.Logger.Info("DelAppRegistryKey removed: " + name);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("DelAppRegistryKey(" + appName + ") exception: " + ex.Message);
            }
            return false;
        }

        public static string RetrieveProgVersion(string displayName, string publisher)
        {
            return FindUninstallValue(displayName, publisher, "DisplayVersion", RegistryView.Registry32);
        }

        public static bool IsWhiteSpaceIncluded(string str)
        {
            return !string.IsNullOrEmpty(str) && str.Any(char.IsWhiteSpace);
        }

        public static string GenerateMD5FromFile(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        public static string GetMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(data));
            }
        }

        public static void GetUserInfo(out string userName, out string domain, out string samAccount, out string sid, WindowsIdentity identity)
        {
            samAccount = identity.Name;
            sid = identity.User?.Value;
            int pos = samAccount.IndexOf('\\');
            domain = pos >= 0 ? samAccount.Substring(0, pos) : Environment.MachineName;
            userName = samAccount.Substring(pos + 1);
        }

        /// <summary>
        /// Masks user names and e-mail addresses before they reach the logs.
        /// </summary>
        public static class ObfuscateMsg
        {
            public static string ObfuscateUsername(string userName)
            {
                if (string.IsNullOrEmpty(userName) || userName.Length <= 2)
                {
                    return new string('*', userName?.Length ?? 0);
                }
                return userName[0] + new string('*', userName.Length - 2) + userName[userName.Length - 1];
            }

            public static string ObfuscateEmail(string email)
            {
                int at = string.IsNullOrEmpty(email) ? -1 : email.IndexOf('@');
                return at < 0 ? ObfuscateUsername(email) : ObfuscateUsername(email.Substring(0, at)) + email.Substring(at);
            }
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private static string FindUninstallValue(string displayName, string publisher, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey))
                {
                    string name = FindUninstallSubKey(uninstall, displayName, publisher);
                    if (name != null)
                    {
                        using (RegistryKey appKey = uninstall.OpenSubKey(name))
                        {
                            return appKey.GetValue(valueName)?.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("FindUninstallValue(" + displayName + ", " + valueName + ") exception: " + ex.Message);
            }
            return null;
        }

        private static string FindUninstallSubKey(RegistryKey uninstall, string displayName, string publisher)
        {
            if (uninstall == null || string.IsNullOrEmpty(displayName))
            {
                return null;
            }
            foreach (string name in uninstall.GetSubKeyNames())
            {
                using (RegistryKey appKey = uninstall.OpenSubKey(name))
                {
                    if (displayName.Equals(appKey?.GetValue("DisplayName") as string)
                        && (publisher == null || publisher.Equals(appKey.GetValue("Publisher") as string)))
                    {
                        return name;
                    }
                }
            }
            return null;
        }
    }
}
