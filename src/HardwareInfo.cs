/*
 * Gathers machine and operating-system details for the rest of the program. Plug-and-play devices
 * and the BIOS version come from WMI queries, and Windows version values come either from the
 * running system's registry or from the SOFTWARE hive on the main OS partition. It also reports
 * the bounds of attached screens and per-port RAID mode values. The BIOS version is read once, in
 * the static constructor, and cached in a private field, so GetBIOSVersion only returns that
 * cached value. Each other method works on its own without shared state. Several methods turn
 * failures into empty or default values plus log entries instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace utilities
{
    using Microsoft.Win32;
    /// <summary>
    /// Flat record of one Win32_PnPEntity's string properties, built by GetAllDeviceInfo; any field
    /// may be null when WMI reports no value for it.
    /// </summary>
    public class DevInfo
    {
        public string Description;
        public string DeviceID;
        public string HardwareID;
        public string InstallDate;
        public string Manufacturer;
        public string Name;
        public string Service;
        public string Status;
        public string SystemName;
        /// <summary>
        /// Parameter order is alphabetical, not the order in which GetAllDeviceInfo reads the
        /// properties, so positional callers must match it exactly.
        /// </summary>
        public DevInfo(string description, string deviceID, string hardwareID, string installDate, string manufacturer, string name, string service, string status, string systemName)
        {
            this.Description = description;
            this.DeviceID = deviceID;
            this.HardwareID = hardwareID;
            this.InstallDate = installDate;
            this.Manufacturer = manufacturer;
            this.Name = name;
            this.Service = service;
            this.Status = status;
            this.SystemName = systemName;
        }
    }

    public class HardwareInfo
    {
        /// <summary>
        /// Runs once before the first use of any HardwareInfo member, so the Win32_BIOS query is
        /// made at most once. If several instances come back, the last one's value wins. A failure
        /// is logged and leaves BIOSVersion null.
        /// </summary>
        static HardwareInfo()
        {
            if (BIOSVersion == null)
            {
                try
                {
                    ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_BIOS");
                    foreach (ManagementObject moItem in moSearcher.Get())
                    {
                        // The null-conditional keeps a missing SMBIOSBIOSVersion value as null
                        // instead of throwing.
                        BIOSVersion = moItem.GetPropertyValue("SMBIOSBIOSVersion")?.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("Failed to get the BIOS version with exception: " + ex);
                }
            }
        }
        /// <summary>
        /// Builds one DevInfo per Win32_PnPEntity instance. Any property WMI returns as null
        /// becomes a null field. Exceptions from the query or enumeration are not caught here and
        /// reach the caller.
        /// </summary>
        public static List<DevInfo> GetAllDeviceInfo()
        {
            List<DevInfo> DevInfoList = new List<DevInfo>();
            using ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            if (moSearcher != null)
            {
                using ManagementObjectCollection devices = moSearcher.Get();
                foreach (ManagementObject mo in devices)
                {
                    Object o = mo.GetPropertyValue("Name");
                    string Name = null; if (o != null) Name = o.ToString();
                    o = mo.GetPropertyValue("Status");
                    string Status = null; if (o != null) Status = o.ToString();
                    o = mo.GetPropertyValue("Description");
                    string Description = null; if (o != null) Description = o.ToString();
                    o = mo.GetPropertyValue("DeviceID");
                    string DeviceID = null; if (o != null) DeviceID = o.ToString();
                    // HardwareID is read as a string array and joined as "[id] " per element. For
                    // example, {"A","B"} gives "[A] [B] " with a trailing space, while an empty
                    // array leaves the field null.
                    o = mo.GetPropertyValue("HardwareID");
                    string HardwareID = null;
                    if (o != null)
                    {
                        foreach (string item in (string[])o)
                        {
                            HardwareID = HardwareID + "[" + item + "] ";
                        }
                    }
                    o = mo.GetPropertyValue("Manufacturer");
                    string Manufacturer = null; if (o != null) Manufacturer = o.ToString();
                    o = mo.GetPropertyValue("Service");
                    string Service = null; if (o != null) Service = o.ToString();
                    o = mo.GetPropertyValue("SystemName");
                    string SystemName = null; if (o != null) SystemName = o.ToString();
                    // InstallDate is never read from WMI; it is always the empty string.
                    DevInfoList.Add(new DevInfo(Description, DeviceID, HardwareID, "", Manufacturer, Name, Service, Status, SystemName));
                }
            }
            return DevInfoList;
        }

        /// <summary>
        /// Set only by the static constructor; it stays null if the query failed or returned no
        /// value.
        /// </summary>
        private static string BIOSVersion;
        public static string GetBIOSVersion()
        {
            return BIOSVersion;
        }

        /// <summary>
        /// String copies of the values under Windows NT\CurrentVersion, filled by both OS-version
        /// readers. GetMainOSVersion never sets UBR, so it stays null there.
        /// </summary>
        public class SystemVersion
        {
            public string ProductName;
            public string CurrentVersion;
            public string CurrentBuildNumber;
            public string CurrentMajorVersionNumber;
            public string CurrentMinorVersionNumber;
            public string EditionID;
            public string PathName;
            public string SystemRoot;
            public string UBR;
        }

        /// <summary>
        /// Reads from the running system's HKLM. A missing individual value becomes "0", but a
        /// missing key makes every field "". For example, if the key exists without a UBR value,
        /// UBR is "0". DWORD values go through ToString, so a major version of 10 becomes "10".
        /// </summary>
        public static SystemVersion GetCurrentOSVersion()
        {
            SystemVersion version = new SystemVersion();
            using RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (rk != null)
            {
                object tempValue = null;
                tempValue = rk.GetValue("ProductName"); string ProductName = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("CurrentVersion"); string CurrentVersion = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("CurrentBuildNumber"); string CurrentBuildNumber = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("CurrentMajorVersionNumber"); string CurrentMajorVersionNumber = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("CurrentMinorVersionNumber"); string CurrentMinorVersionNumber = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("EditionID"); string EditionID = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("PathName"); string PathName = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("SystemRoot"); string SystemRoot = tempValue != null ? tempValue.ToString() : "0";
                tempValue = rk.GetValue("UBR"); string UBR = tempValue != null ? tempValue.ToString() : "0";
                version.ProductName = ProductName;
                version.CurrentVersion = CurrentVersion;
                version.CurrentBuildNumber = CurrentBuildNumber;
                version.CurrentMajorVersionNumber = CurrentMajorVersionNumber;
                version.CurrentMinorVersionNumber = CurrentMinorVersionNumber;
                version.EditionID = EditionID;
                version.PathName = PathName;
                version.SystemRoot = SystemRoot;
                version.UBR = UBR;
            }
            else
            {
                version.ProductName = "";
                version.CurrentVersion = "";
                version.CurrentBuildNumber = "";
                version.CurrentMajorVersionNumber = "";
                version.CurrentMinorVersionNumber = "";
                version.EditionID = "";
                version.PathName = "";
                version.SystemRoot = "";
                version.UBR = "";
            }
            return version;
        }

        /// <summary>
        /// Loads the offline SOFTWARE hive from the partition reported by
        /// OSUtilities.GetMainOSPartitionLetter. Paths omit the SOFTWARE prefix because the hive
        /// file itself is that root. Values are whatever Registry_Utilities.GetKeyValue returns,
        /// with no "0" substitution. If LoadHive returns false, every field read here is "".
        /// </summary>
        public static SystemVersion GetMainOSVersion()
        {
            SystemVersion version = new SystemVersion();
            {
                Registry_Utilities regutils = new Registry_Utilities(OSUtilities.GetMainOSPartitionLetter() + @"\Windows\System32\Config\SOFTWARE");
                if (regutils.LoadHive())
                {
                    string ProductName = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "ProductName");
                    string CurrentVersion = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "CurrentVersion");
                    string CurrentBuildNumber = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
                    string CurrentMajorVersionNumber = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                    string CurrentMinorVersionNumber = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber");
                    string EditionID = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "EditionID");
                    string PathName = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "PathName");
                    string SystemRoot = regutils.GetKeyValue(@"Microsoft\Windows NT\CurrentVersion", "SystemRoot");
                    version.ProductName = ProductName;
                    version.CurrentVersion = CurrentVersion;
                    version.CurrentBuildNumber = CurrentBuildNumber;
                    version.CurrentMajorVersionNumber = CurrentMajorVersionNumber;
                    version.CurrentMinorVersionNumber = CurrentMinorVersionNumber;
                    version.EditionID = EditionID;
                    version.PathName = PathName;
                    version.SystemRoot = SystemRoot;
                }
                else
                {
                    version.ProductName = "";
                    version.CurrentVersion = "";
                    version.CurrentBuildNumber = "";
                    version.CurrentMajorVersionNumber = "";
                    version.CurrentMinorVersionNumber = "";
                    version.EditionID = "";
                    version.PathName = "";
                    version.SystemRoot = "";
                }
            }
            return version;
        }

        /// <summary>
        /// Returns one Rectangle per entry of Screen.AllScreens, in that order. Bounds are in
        /// virtual-screen coordinates, so a secondary monitor can have offset or negative X and Y.
        /// </summary>
        public static List<Rectangle> GetScreenResolution()
        {
            List<Rectangle> res = new List<Rectangle>();
            Screen[] screens = Screen.AllScreens;
            foreach (Screen item in screens)
            {
                res.Add(item.Bounds);
            }
            return res;
        }

        /// <summary>
        /// Registry key whose subkey names identify SCSI ports; it is opened read-only below.
        /// </summary>
        const string RAID_SCSI_CHECK_PATH = @"HARDWARE\DEVICEMAP\Scsi";

        /// <summary>
        /// Gets the status of raid mode.
        /// </summary>
        /// <returns>The RAID status.</returns>
		public static IEnumerable<int> GetSystemRaidModeValues()
        {
            // Holds one value per parsed port. After an exception, a single -1 is appended after
            // any values already collected.
            var statusList = new List<int>();
            try
            {
                using RegistryKey rk = Registry.LocalMachine.OpenSubKey(RAID_SCSI_CHECK_PATH, false);
                // If the key is missing, rk is null and null > 0 is false, so the loop is skipped
                // and the warning path is taken.
                if (rk?.SubKeyCount > 0)
                {
                    foreach (var sub in rk.GetSubKeyNames())
                    {
                        if (!string.IsNullOrEmpty(sub))
                        {
                            // "Scsi Port 2" becomes "2" and then port 2. Names not in that exact
                            // case-sensitive form fail TryParse and are skipped.
                            var portStr = sub.Trim().Replace("Scsi Port ", string.Empty);
                            var port = -1;
                            if (int.TryParse(portStr, out port))
                            {
                                // The value NativeWrapper.CommonNativeAPI.GetRaidMode returns for
                                // the port is stored as is.
                                statusList.Add(NativeWrapper.CommonNativeAPI.GetRaidMode(port));
                            }
                        }
                    }
                }

                // An empty list only logs a warning, so callers can tell "no ports" (empty) apart
                // from "exception" (contains -1).
                if (statusList.Count > 0)
                {
                    LogWrapper.Logger.Info($"Get system raid mode values: {string.Join(", ", statusList)}");
                }
                else
                {
                    LogWrapper.Logger.Warn("Cannot get any system raid mode Values");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"Get exception {ex.Message} in HardwareInfo.GetSystemRaidMode() method. The detail is {ex}.");
                statusList.Add(-1);
            }

            return statusList;
        }
    }
}
