/*
 * Wraps a Win32_LogicalDisk object and exposes its size, label, file system, drive type and
 * read-only state. Its constructor walks Win32_LogicalDiskToPartition associations to build
 * Partition objects and, through them, DiskDrive objects. Static helpers report encryption per
 * drive letter: a map of protection status is loaded by the static constructor and again on
 * request by GetSSWEncSts. GetEncryptType queries the volume-encryption class live and combines
 * encryption method, protection status and the IsDDPEEncryption checks into one type. The
 * encryption helpers return failure values rather than throw, while the instance property getters
 * rethrow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace utilities
{
    public static class VolEncryptStatusExtensions
    {
        /// <summary>
        /// Unknown counts as encrypted along with Protected, so a volume whose state could not be
        /// read is handled as protected; every other value returns false.
        /// </summary>
        public static bool IsEncrypted(this VolEncryptStatus status)
        {
            bool ret;
            if (VolEncryptStatus.Protected == status || VolEncryptStatus.Unknown == status)
            {
                ret = true;
            }
            else
            {
                LogWrapper.Logger.FatalIf(VolEncryptStatus.Unprotected == status, "Wrong VolEncryptStatus:" + status);
                ret = false;
            }
            return ret;
        }
    }
    public class Volume
    {
        private ulong _freeSpace;
        private ulong _totalSpace;
        private String _volumeName;
        private String _logicalDrive;
        private String _filesystem;
        private Accessiable _access;
        private System.Collections.Generic.List<Partition> _partitions;
        private ManagementObject _logicalDiskObject;
        public DriveType DriveType {
            get {
                // WMI gives the drive type as a number, and Enum.TryParse accepts numeric text, so
                // "3" maps to the member with value 3, even for numbers the enum does not define.
                // A missing property yields null and therefore Unknown.
                DriveType driveType = DriveType.Unknown;
                if (!Enum.TryParse(_logicalDiskObject["DriveType"]?.ToString(), out driveType))
                {
                    return DriveType.Unknown;//Covert exception
                 }
                return driveType;
            }
        }
        /// <summary>
        /// Construction is costly: every Win32_LogicalDiskToPartition link is enumerated, each
        /// match builds a Partition that enumerates drive links, and each DiskDrive then queries
        /// physical disks.
        /// </summary>
        public Volume(ManagementObject logicalDiskobj) {
            _logicalDiskObject = logicalDiskobj;
            _partitions = new System.Collections.Generic.List<Partition>();

            using ManagementClass logical2Diskpartition = new ManagementClass(Drive_Utilities.CIM_NAMESPACE + ":" + Drive_Utilities.WIN32_LOGICALDISKTOPARTITION);
            logical2Diskpartition.Get();
            logical2Diskpartition.Scope.Options.EnablePrivileges = true;

            ManagementPath mgmtpath = _logicalDiskObject.Path;
            using ManagementObjectCollection links = logical2Diskpartition.GetInstances();
            foreach (ManagementObject logicalDiskToPartitionObj in links)
            {
                // This volume is the Dependent side and the partition the Antecedent; paths are
                // compared ignoring case, and every match is kept.
                if (String.Equals(mgmtpath.Path, logicalDiskToPartitionObj["Dependent"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    ManagementObject partitionObj = new ManagementObject(logicalDiskToPartitionObj["Antecedent"].ToString());
                    _partitions.Add(new Partition(partitionObj));
                }
            }
        }

        public Accessiable Access
        {
            get {
                try {
                    // IsReadOnly receives the DeviceID text, such as "C:"; true maps to Readable
                    // and false to ReadWritable.
                    if (Drive_Utilities.IsReadOnly(logicalDrive))
                    {
                        _access = Accessiable.Readable;
                    }
                    else {
                        _access = Accessiable.ReadWritable;
                    }                
                }
                catch (Exception ) {
                    // Unknown is stored before rethrowing, so the caller still gets the exception
                    // and the field no longer holds the earlier answer; an exception from
                    // logicalDrive lands here too.
                    _access = Accessiable.Unknown;
                    throw;
                }
                return _access;
            }
        }

        public ulong freeSpace
        {
            //Free space
            get
            {
                try
                {
                    // Values come from the property set held by the WMI object passed in, not from
                    // a fresh query. A null FreeSpace throws from ToString, the field drops to 0
                    // and the exception is rethrown.
                    _freeSpace = UInt64.Parse(_logicalDiskObject["FreeSpace"].ToString());
                    return _freeSpace;
                }
                catch (Exception ) {
                    _freeSpace = 0;
                    throw;
                }
            }
        }

        public ulong totalSpace
        {
            //Total space
            get
            {
                try {
                    // Same pattern as freeSpace: a null Size zeroes the field and rethrows.
                    _totalSpace = UInt64.Parse(_logicalDiskObject["Size"].ToString());
                    return _totalSpace;
                }
                catch (Exception ) {
                    _totalSpace = 0;
                    throw;
                }
            }
        }

        public String volumeName{
            get { 
                try{
                    // A null VolumeName throws rather than giving an empty label; the field is
                    // cleared first.
                    _volumeName = _logicalDiskObject["VolumeName"].ToString();
                    return _volumeName;
                }
                catch (Exception ) {
                    _volumeName = "";
                    throw;
                } 
            }

        }

        public String logicalDrive {
            get {
                try
                {
                    // DeviceID supplies the drive specification that Access passes to IsReadOnly.
                    _logicalDrive = _logicalDiskObject["DeviceID"].ToString();
                    return _logicalDrive;                    
                }
                catch (Exception ) {
                    _logicalDrive = "";
                    throw;
                }
            }
        }

        public String filesystem {
            get {
                try {
                    _filesystem = _logicalDiskObject["FileSystem"].ToString();
                    return _filesystem;
                }
                catch (Exception ) {
                   _filesystem = "";
                    throw;
                }
            }
        }

        public System.Collections.Generic.List<Partition> partitions
        {
            get { return _partitions; }
        }

        /*Function - To get FDE status for the device using SWFDE
         *Returns true or false for success
         */
        static private Dictionary<char, VolEncryptStatus> _volEncStsList = null;
        /// <summary>
        /// The map is replaced as a whole under this lock and never edited in place, so a reader
        /// holding a reference sees one complete map.
        /// </summary>
        static private object _instanceLock = new object();
        /// <summary>
        /// Runs once, before the first use of Volume. If that first refresh fails, the map stays
        /// null and GetSSWEncSts returns false until a forced refresh succeeds.
        /// </summary>
        static Volume()
        {
            RefreshSWEncSts();
        }

        /// <summary>
        /// Builds a new drive-letter map from the volume-encryption class and installs it only when
        /// every volume with a letter parsed. On any failure, false is returned and the previous
        /// map stays in place. Volumes without a letter are skipped, so if every volume lacks one,
        /// an empty map is installed and true is returned.
        /// </summary>
        static private bool RefreshSWEncSts()
        {
            LogWrapper.Logger.Info("Enter into RefreshSWEncSts");
            bool ret = false;
            if (false == Utils.IsAdministrator())
            {
                LogWrapper.Logger.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
                return ret;
            }
            try
            {
                var path = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                var scope = new ManagementScope(path);
                path.Server = Environment.MachineName;
                var methobjclass = new ManagementClass(scope, path, new ObjectGetOptions());
                var volumes = methobjclass.GetInstances();
                if (null == volumes || 0 >= volumes.Count)
                {
                    LogWrapper.Logger.Error("No volume was found!");
                    return ret;
                }
                ret = true;
                var tmpVolEncStsList = new Dictionary<char, VolEncryptStatus>();
                foreach (ManagementObject volume in volumes)
                {
                    try
                    {
                        if (String.IsNullOrEmpty(volume["DriveLetter"]?.ToString()))
                        {
                            continue;
                        }
                        // Only the first character is kept and uppercased, so "c:" becomes key
                        // 'C'.
                        char drv = Char.ToUpper(volume["DriveLetter"].ToString()[0]);
                        int rawStatus;
                        if (Int32.TryParse(volume["ProtectionStatus"].ToString(), out rawStatus))
                        {
                            VolEncryptStatus encStatus = (VolEncryptStatus)rawStatus;
                            // Add throws on a repeated letter; the catch below then fails the
                            // whole refresh.
                            tmpVolEncStsList.Add(drv,encStatus);
                            LogWrapper.Logger.Info("Drive:" + drv +", ProtectionStatus:" + encStatus);
                        }
                        else
                        {
                            // A non-numeric status stops the loop, and the older map stays in use.
                            LogWrapper.Logger.Error("Drive:" + drv +", Invalid ProtectionStatus:" + volume["ProtectionStatus"].ToString());
                            ret = false;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        LogWrapper.Logger.Error("Can't parse encryption status for vol:" + volume + ", Exception:" + e);
                        ret = false;
                        break;
                    }
                }
                if (ret == true)
                {
                    lock (_instanceLock)
                    {
                        _volEncStsList = tmpVolEncStsList;
                        LogWrapper.Logger.Info("VolEncStsList was updated. Count:" + _volEncStsList.Count);                    
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + e);
            }
            LogWrapper.Logger.Info("Leave RefreshSWEncSts. Result:" + ret);
            return ret;
        }

        /*
         * Function to get Singlepath encryption status
         */
        static public bool GetSSWEncSts(Char driveletter, out VolEncryptStatus status, Boolean forceRefresh = false)
        {
            // Without forceRefresh the cached map is used as it is. With it, a failed refresh
            // returns false below even when an older map is still cached.
            bool ret = (forceRefresh == true)? RefreshSWEncSts() : true;
            var volLetter = Char.ToUpper(driveletter);
            // Every false return leaves status at Error.
            status = VolEncryptStatus.Error;
            if (false == ret|| null == _volEncStsList || 0 >= _volEncStsList.Count)
            {
                LogWrapper.Logger.Error("GetSSWEncSts failed. forceRefresh:" + forceRefresh + ", isSuccessful:" + ret + ", VolEncStsList:" + (null == _volEncStsList?"null":"count="+_volEncStsList.Count));
                return false;
            }
            // A letter missing from a non-empty map is logged along with the map's full contents
            // and reported as failure.
            if (false == _volEncStsList.ContainsKey(volLetter))
            {
                LogWrapper.Logger.Fatal("No info for this drive:" + volLetter +", List.Count=" + _volEncStsList.Count);
                foreach(var tmp in _volEncStsList)
                {
                    LogWrapper.Logger.Info("Drive:" + tmp.Key + ", ProtectStatus:" + tmp.Value);
                }
                return false;
            }
            status = _volEncStsList[volLetter];
            return true;
        }

        /// <summary>
        /// Returns true when either registry marker parses as the integer 1. The first marker is
        /// checked alone. The second is checked only when CmgShieldServiceName is running and the
        /// DDPEPreWinKey read neither fails nor returns a value whose length differs from
        /// DDPEWinValueLen. Any exception gives false.
        /// </summary>
        static public bool IsDDPEEncryption()
        {
            bool success = false;
            bool retVal = false;
            object wobject = null;
            int ret = 0;

            try
            {
                LogWrapper.Logger.Debug("IsDDPEEncryption()");

                //If all HDDs are encrypted through DDPE (latest DDPE 8.13 onwards), below registry is getting set
                retVal = Utils.GetLocalMachineRegistryString(DorviNor.RegistryContents.DDPENewRegkey, DorviNor.RegistryContents.DDPENewRegValueName, out wobject);
                // TryParse rejects non-numeric data, so such a value counts as unset rather than
                // throwing.
                if (retVal && wobject != null && Int32.TryParse(wobject.ToString(), out ret) && ret == 1)
                {
                    success = true;
                    return success;
                }

                LogWrapper.Logger.Debug(" check if it's previous version of DDPE");

                retVal = ServiceHelper.IsServiceRunning(DorviNor.MainOSContents.CmgShieldServiceName);
                if (retVal)
                {
                    retVal = Utils.GetLocalMachineRegistryString(DorviNor.RegistryContents.DDPEPreWinKey,
                         DorviNor.RegistryContents.DDPEWinValueName, out wobject);
                    if (retVal && wobject != null)
                    {
                        if (wobject.ToString().Length == DorviNor.RegistryContents.DDPEWinValueLen)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                }

                if (retVal)
                {
                    //If all HDDs are encrypted through DDPE (DDPE 8.12 or lesser), below registry is getting set
                    retVal = Utils.GetLocalMachineRegistryString(DorviNor.RegistryContents.CmgPreShieldRegKey, DorviNor.RegistryContents.CmgPreShieldRegKeyValueName, out wobject);
                    if (retVal && wobject != null && Int32.TryParse(wobject.ToString(), out ret) && ret == 1)
                    {
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsDDPEEncryption() meets exception: " + ex);
                success = false;

            }

            return success;
        }
        /// <summary>
        /// Finds the first volume whose drive letter matches, ignoring case, and maps its
        /// encryption method and protection status to a VolEnecryptionType. ENC_NONE comes back
        /// without admin rights, when no volume matches, when EncryptionMethod is null, or after an
        /// exception before the switch. ret only feeds the final log line.
        /// </summary>
        static public VolEnecryptionType GetEncryptType(char volLetter)
        {
            LogWrapper.Logger.Info("Enter into GetEncryptType() with driver: " + volLetter);
            bool ret = false;
            VolEnecryptionType encType = VolEnecryptionType.ENC_NONE;
            if (false == Utils.IsAdministrator())
            {
                LogWrapper.Logger.Fatal("GetSWEncryptionStatus can only be called with admin's authentication!");
            }
            else
            {
                try
                {
                    var path = new ManagementPath(Drive_Utilities.VOLENC_NAMESPACE + ":" + Drive_Utilities.CLS_WIN32_ENCVOL);
                    var scope = new ManagementScope(path);
                    path.Server = Environment.MachineName;
                    var methobjclass = new ManagementClass(scope, path, new ObjectGetOptions());
                    var volumes = methobjclass.GetInstances();
                    if (null == volumes || 0 >= volumes.Count)
                    {
                        LogWrapper.Logger.Error("No volume was found!");
                    }
                    else
                    {
                        ret = true;
                        foreach (ManagementObject volume in volumes)
                        {
                            try
                            {
                                if (String.IsNullOrEmpty(volume["DriveLetter"]?.ToString()))
                                {
                                    continue;
                                }
                                // Both sides are uppercased, so 'd' finds a volume reporting "D:".
                                char drv = Char.ToUpper(volume["DriveLetter"].ToString()[0]);
                                if (drv == Char.ToUpper(volLetter)) {
                                    ManagementBaseObject tmpEntry = volume.InvokeMethod("GetEncryptionMethod", null, null);
                                    if(tmpEntry["EncryptionMethod"] != null) {
                                        object volEncType = tmpEntry["EncryptionMethod"];
                                        LogWrapper.Logger.Info($"[GetEncryptType]The encryption method used on the volume {drv} is {volEncType}.");

                                        // When GetEncryptionMethod reports a nonzero ReturnValue,
                                        // the method code stays 0 and the volume is judged by the
                                        // case 0 branch: ENC_DDPE or ENC_NONE.
                                        UInt32 GetEncTypeReturnValue = Convert.ToUInt32(tmpEntry.GetPropertyValue("ReturnValue"));
                                        //According to MS, uint 0 - 7 stands for Encryption type
                                        UInt32 tmpEncType = 0;
                                        if (GetEncTypeReturnValue == 0)
                                        {
                                            tmpEncType = Convert.ToUInt32(volEncType);
                                        }
                                        else
                                        {
                                            LogWrapper.Logger.Error($"[GetEncryptType]Failed to invoke GetEncryptionMethod, error code is {GetEncTypeReturnValue}!");
                                        }

                                        //According to MS:
                                        // 0 - Partition is not protected
                                        // 1 - Partition is protected
                                        // 2 - Partition is not protected and is locked
                                        UInt32 tmpProtectStatus = 2;
                                        // If this call fails, tmpProtectStatus keeps 2, which the
                                        // switch maps to ENC_BITLOCKER with a warning.
                                        ManagementBaseObject tmpResult = volume.InvokeMethod("GetProtectionStatus", null, null);
                                        UInt32 GetStatusReturnValue = Convert.ToUInt32(tmpResult.GetPropertyValue("ReturnValue"));
                                        if (GetStatusReturnValue == 0)
                                        {
                                            tmpProtectStatus = Convert.ToUInt32(tmpResult.GetPropertyValue("ProtectionStatus"));
                                        }
                                        else
                                        {
                                            LogWrapper.Logger.Error($"[GetEncryptType]Failed to invoke GetProtectionStatus, error code is {GetStatusReturnValue}!");
                                        }
                                        // For example, method 3 with protection status 1 gives
                                        // ENC_BITLOCKER, the same method with status 0 gives
                                        // ENC_NONE, and method 5 gives ENC_HW whatever the status.
                                        // Codes above 7 reach default and depend on
                                        // IsDDPEEncryption.
                                        switch (tmpEncType)
                                        {
                                            case 0:
                                                if (IsDDPEEncryption())
                                                    encType = VolEnecryptionType.ENC_DDPE;
                                                else
                                                    encType = VolEnecryptionType.ENC_NONE;
                                                break;
                                            case 1:
                                            case 2:
                                            case 3:
                                            case 4:
                                            case 6:
                                            case 7:
                                                if (tmpProtectStatus == 0)
                                                {
                                                    encType = VolEnecryptionType.ENC_NONE;
                                                }
                                                else if(tmpProtectStatus == 1)
                                                {
                                                    encType = VolEnecryptionType.ENC_BITLOCKER;
                                                }
                                                else
                                                {
                                                    LogWrapper.Logger.Warn($"[GetEncryptType]!!Current protection status on drive {drv} cannot be determined.One potential cause is that the volume is in a locked state.");
                                                    encType = VolEnecryptionType.ENC_BITLOCKER;
                                                }
                                                break;
                                            case 5:
                                                encType = VolEnecryptionType.ENC_HW;
                                                break;
                                            default:
                                                if (IsDDPEEncryption())
                                                    encType = VolEnecryptionType.ENC_DDPE;
                                                else
                                                    encType = VolEnecryptionType.ENC_OTHER;
                                                break;
                                        }
                                    }
                                    // Stops after the first volume with the requested letter,
                                    // whether or not EncryptionMethod was present.
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                LogWrapper.Logger.Error("Can't parse encryption status for vol:" + volume + ", Exception:" + e);
                                // An exception ends the search; encType stays ENC_NONE unless the
                                // switch had already set it.
                                ret = false;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Fatal("Unknow exception in RefreshSWEncSts. Exception:" + e);
                }
            }
            LogWrapper.Logger.Info($"Leave GetEncryptType. is successful:{ret}, encrption type: {encType}");
            return encType;
        }
    }
}
