/*
 * Wraps one Win32_DiskDrive object and pairs it with a physical-disk record and a device entry, so
 * callers can ask for its bus and interface type. The constructor first searches MSFT_PhysicalDisk
 * instances for a match and stores it in _physicaldisk, then scans a static device list for a path
 * containing the drive's PnP ID. BusType reads that record and, when the constructor found
 * nothing, retries against Win32_DiskDrive. _fromMsftPhysicalDisk records which class the current
 * record came from, so the MSFT lookup must run before the fallback.
 */
using System;
using System.Management;
using Torritix.Hardware;

namespace utilities
{
    public partial class DiskDrive
    {
        private ManagementObject _diskdriveObj;
        private ManagementObject _physicaldisk;
        private Drive_Utilities.BusType _bustype;
        private String _pnpDeviceID;
        private Device _device;
        /// <summary>
        /// Static, so every DiskDrive reads the same list; the constructor calls
        /// enumerate_diskdevices only while it is null, and later instances reuse what is already
        /// there.
        /// </summary>
        private static System.Collections.Generic.List<Torritix.Hardware.Device> _diskDevices;
        private static IntPtr _deviceInfoSet;
        private static Guid _classGuid;
        public ManagementObject DiskdriveObj
        {
            get { return _diskdriveObj; }
        }
        public ManagementObject Physicaldisk
        {
            get { return _physicaldisk; }
        }

        /// <summary>
        /// Set by IsFindPhysicalDisk on every comparison and read by BusType to choose between
        /// parsing BusType and checking InterfaceType. It starts true, so BusType tries the
        /// Win32_DiskDrive fallback when the constructor matched nothing.
        /// </summary>
        private bool _fromMsftPhysicalDisk = true;
        public DiskDrive(ManagementObject diskdriveObj)
        {
            _diskdriveObj = diskdriveObj;
            _classGuid = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
            // ToString on a missing PnPDeviceID throws here, so the passed object must carry that
            // property.
            _pnpDeviceID = _diskdriveObj["PnPDeviceID"].ToString();
           
            //Get disk information from MSFT_PhysicalDisk first; CIMV2 is queried later when it fails.
            FindPhysicalDisk(Drive_Utilities.STORAGE_NAMESPACE, Drive_Utilities.MSFT_PHYSICALDISK, true);
            //Initialize the device registered with DevType.Diskdrive 
            if (_diskDevices == null)
            {
                enumerate_diskdevices();
            }

            foreach (var d in _diskDevices)
            {
                string devicePath = d.Path.ToLower();
                // Device paths carry the PnP ID with '#' in place of '\', so an ID
                // "SCSI\DISK&VEN_X\4&1" becomes "scsi#disk&ven_x#4&1" and is searched for inside
                // the lowercased path. The first containing path wins, and _device stays null if
                // none matches.
                var formatPnpDeviceID = _pnpDeviceID.Replace("\\", "#").ToLower();
                if (devicePath.Contains(formatPnpDeviceID))
                {
                    _device = d;
                    break;
                }
            }
        }

        private void FindPhysicalDisk(string nameSpace,string className,bool fromMsftPhysicalDisk)
        {
            LogWrapper.Logger.Debug($"FindPhysicalDisk namespace=[{nameSpace}], className=[{className}], isFlag=[{fromMsftPhysicalDisk}]");
            using ManagementClass cls = new ManagementClass(nameSpace + ":" + className);
            cls.Get();
            cls.Scope.Options.EnablePrivileges = true;

            using ManagementObjectCollection objCollections = cls.GetInstances();
            if (objCollections != null && objCollections.Count > 0)
            {
                FindWMI(objCollections, fromMsftPhysicalDisk);
            }
        }

        /// <summary>
        /// Stops at the first instance that matches, so _physicaldisk holds the earliest hit in
        /// enumeration order. For MSFT_PhysicalDisk, the drive's Index is compared with the
        /// record's DeviceID as trimmed text, so Index 0 matches DeviceID "0".
        /// </summary>
        private void FindWMI(ManagementObjectCollection objCollections,bool fromMsftPhysicalDisk)
        {
            if (objCollections == null || objCollections.Count <= 0)
                return;

            foreach (ManagementObject diskObj in objCollections)
            {
                if (fromMsftPhysicalDisk)//Get Info from MSFT_PhysicalDisk
                {
                    if (IsFindPhysicalDisk(_diskdriveObj, diskObj,"SerialNumber", "SerialNumber"))
                    {
                        break;
                    }
                    else if (IsFindPhysicalDisk(_diskdriveObj,diskObj, "Index", "DeviceID"))
                    {
                        break;
                    }
                }
                else//Get Info from Win32_DiskDrive
                {
                    // Win32_DiskDrive fallback: a serial match alone is enough; otherwise both
                    // DeviceID and Index must agree.
                    if (IsFindPhysicalDisk(_diskdriveObj, diskObj, "SerialNumber", "SerialNumber", false))
                    {
                        break;
                    }
                    else if (IsFindPhysicalDisk(_diskdriveObj, diskObj, "DeviceID", "DeviceID", false) && IsFindPhysicalDisk(_diskdriveObj, diskObj, "Index", "Index", false))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the trimmed text of one property on each side, ignoring case, and stores target
        /// in _physicaldisk on success. An empty source value never matches, so two blank serials
        /// are not paired. A null object or property gives false, and conversion errors are logged
        /// rather than thrown.
        /// </summary>
        private bool IsFindPhysicalDisk(ManagementObject source, ManagementObject target, string sourcePropertyName, string targetPropertyName, bool fromMsftPhysicalDisk = true)//match filter condition
        {
            if (source == null || target == null)
                return false;
            if (source[sourcePropertyName] == null || target[targetPropertyName] == null)
                return false;
            bool isFound = false;
            try
            {
                var sourceValue = source[sourcePropertyName].ToString().Trim();
                var targetValue = target[targetPropertyName].ToString().Trim();
                LogWrapper.Logger.Debug($"source {sourcePropertyName}={sourceValue}");
                LogWrapper.Logger.Debug($"target {targetPropertyName}={targetValue}");
                if (sourceValue.Length > 0 && sourceValue.Equals(targetValue, StringComparison.InvariantCultureIgnoreCase))
                {
                    _physicaldisk = target;
                    isFound = true;
                }
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error($"IsFindPhysicalDisk Error: "+ex.Message);
            }
            finally
            {
                // Runs whether or not the values matched, so the flag follows the last search that
                // compared any instance.
                _fromMsftPhysicalDisk = fromMsftPhysicalDisk;
            }

            return isFound;
        }

        public Drive_Utilities.InterfaceType InterfaceType
        {
            get
            {
                Drive_Utilities.InterfaceType type = Drive_Utilities.InterfaceType.Unknown;
                // The WMI text is matched against the enum's member names, so "USB" gives USB; a
                // missing object or property yields null, which TryParse rejects, giving Unknown.
                if (!Enum.TryParse(_diskdriveObj?["InterfaceType"]?.ToString(), out type))
                {
                    return Drive_Utilities.InterfaceType.Unknown;
                }
                return type;
            }
        }

        public Drive_Utilities.BusType BusType
        {
            get {
                try {
                    if (_physicaldisk == null&&_fromMsftPhysicalDisk == false)
                    {
                        LogWrapper.Logger.Info($"Bustype: _physicaldisk is null!");
                        return Drive_Utilities.BusType.UNKNOWN;
                    }
                    if (_physicaldisk == null&&_fromMsftPhysicalDisk)
                    {
                        // Passing false clears the flag once any Win32_DiskDrive instance is
                        // compared, so later calls return UNKNOWN from the branch above instead of
                        // querying again.
                        FindPhysicalDisk(Drive_Utilities.CIM_NAMESPACE, Drive_Utilities.WIN32_DISKDRIVE, false);
                        if (_physicaldisk == null)
                        {
                            LogWrapper.Logger.Info($"Bustype: _physicaldisk is null!");
                            return Drive_Utilities.BusType.UNKNOWN;
                        }
                    }
                    if (_fromMsftPhysicalDisk) {
                        // MSFT_PhysicalDisk gives BusType as a number cast straight to the enum; a
                        // missing value makes Parse throw, and the catch turns that into UNKNOWN.
                        _bustype = (Drive_Utilities.BusType)UInt16.Parse(_physicaldisk?["BusType"]?.ToString());
                    }
                    //For some platform, MSFT_PhysicalDisk don't support USB
                    else if (InterfaceType == Drive_Utilities.InterfaceType.USB)
                    {
                        _bustype = Drive_Utilities.BusType.USB;
                    }
                    // Model names override the bus found above. The SD tests run first, so a model
                    // such as "Generic SD/MMC/MS Reader" becomes SD even though it contains MMC;
                    // only models that fail every SD test and contain MMC become MMC.
                    if (this._diskdriveObj != null && _diskdriveObj["Model"] != null)
                        {
                            var model = this._diskdriveObj["Model"].ToString();
                            if (model.Equals("SD CARD", StringComparison.OrdinalIgnoreCase) || model.Equals("SDHC CARD", StringComparison.OrdinalIgnoreCase) || model.Equals("SDXC CARD", StringComparison.OrdinalIgnoreCase) || model.StartsWith("MULTIPLE CARD", StringComparison.OrdinalIgnoreCase) || model.ToUpper().Contains("SD/MMC/MS"))
                            {
                                _bustype = Drive_Utilities.BusType.SD;
                            }
                            else if (model.ToUpper().Contains("MMC"))
                            {
                                _bustype = Drive_Utilities.BusType.MMC;
                            }
                        }
                }
                catch(Exception ex) {
                    LogWrapper.Logger.Error("BusType exception"+ex.ToString());
                    _bustype = Drive_Utilities.BusType.UNKNOWN;
                }
                LogWrapper.Logger.Debug($"Bustype: {_bustype}, InterfaceType: {InterfaceType}, Model: {_diskdriveObj?["Model"]?.ToString()}");
                return _bustype;
            }
        }

        /// <summary>
        /// Null when no device path in the static list contained this drive's PnP ID.
        /// </summary>
        public Device Device
        {
            get { return _device; }
        }
    }

}
