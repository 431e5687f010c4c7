/*
 * Answers questions about the machine's drives through WMI. It turns logical disks into Volume
 * objects, sorts them by the bus type of the disk drives behind their partitions or by reserved
 * volume labels, and maps between paths, serial numbers, drive IDs and disk models. It also builds
 * WMI event watchers for USB and physical-disk arrival and removal. The Create methods return
 * unstarted watchers that callers then hand to SubscribeToWmiEventWatcher,
 * UnsubscribeFromWmiEventWatcher and DisposeWmiEventWatcher, in that order. The Register methods
 * start watchers they never return. FindHDD caches its answer in lock-guarded static fields, so
 * its scan runs at most once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using ContractLib;
using Microsoft.WMI.Storage;

namespace utilities
{
    public class Drive_Utilities
    {
        /// <summary>
        /// WMI namespace paths; each class-name constant below is joined to one of these as
        /// "namespace:class" to build a ManagementClass path.
        /// </summary>
        public static String STORAGE_NAMESPACE = @"\\.\ROOT\Microsoft\Windows\Storage";
        public static String CIM_NAMESPACE = @"\\.\Root\cimv2";
        public static String VOLENC_NAMESPACE = @"\\.\Root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// Class names for the Win32 disk classes in the cimv2 namespace; the MSFT_ names below
        /// belong to STORAGE_NAMESPACE.
        /// </summary>
        public static String WIN32_LOGICALDISK = "Win32_LogicalDisk";
        public static String WIN32_DISKDRIVE = "Win32_DiskDrive";
        public static String WIN32_DISKPARTITION = "Win32_DiskPartition";
        public static String WIN32_LOGICALDISKTOPARTITION = "Win32_LogicalDiskToPartition";
        public static String WIN32_DISKDRIVETODISKPARTITION = "Win32_DiskDriveToDiskPartition";
        public static String MSFT_PHYSICALDISK = "MSFT_PhysicalDisk";
        public static String MSFT_PARTITION = "MSFT_Partition";
        public static String MSFT_DISKTOPARTITION = "MSFT_DiskToPartition";
        public static String MSFT_DISK = "MSFT_Disk";

        /// <summary>
        /// Reserved volume labels compared case-insensitively by IsSYSTEMDriver, and for BOOT also
        /// by IsBootDriver; a volume carrying any of them counts as a system or boot volume, not a
        /// user drive.
        /// </summary>
        public static String ESP_PARTITION_VOLUMENAME = "ESP";
        public static String OEM_PARTITION_VOLUMENAME = "OEM";
        public static String EXCALIBUR_PARTITION_VOLUMENAME = "DELLSUPPORT";
        public static String DDRE_PARTITION_VOLUMENAME = "IMAGE";
        public static String WINRE_PARTITION_VOLUMENAME = "WINRETOOLS";
        public static String BOOT_PARTITION_VOLUMENAME = "BOOT";

        public static String CLS_WIN32_ENCVOL = "Win32_EncryptableVolume";

        /// <summary>
        /// Numeric bus codes compared against DiskDrive.BusType. Codes with no member here (4 to 6,
        /// or above 13) still arrive as unnamed values and match none of the checks in this class.
        /// </summary>
        public enum BusType : ushort { UNKNOWN = 0, SCSI = 1, ATAPI = 2, ATA = 3, USB = 7, RAID = 8, iSCSI = 9, SAS = 10, SATA = 11, SD = 12, MMC = 13 };
        public enum InterfaceType : int { SCSI = 0, HDC = 1, IDE = 2, USB = 3, _1394 = 4, Unknown = 5 };

        /// <summary>
        /// Decides removability from both the volume's drive type and the bus of each drive behind
        /// it. A Removable volume qualifies on an ATAPI, MMC, SD or USB bus; a Fixed volume
        /// qualifies only on USB. For example, an external USB hard disk that reports Fixed still
        /// returns true. Any other drive type, or a null volume, returns false. The first
        /// qualifying drive on any partition ends the search.
        /// </summary>
        public static bool IsRemovableDriver(Volume volume)
        {
     
            if (volume != null)
            {
                LogWrapper.Logger.Info("IsRemovableDriver for volume " + volume.volumeName);
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {
                        if (volume.DriveType == DriveType.Removable)
                        {
                            LogWrapper.Logger.Info("driver.BusType : " + driver.BusType);
                            if (driver.BusType == Drive_Utilities.BusType.ATAPI
                                || driver.BusType == Drive_Utilities.BusType.MMC
                                || driver.BusType == Drive_Utilities.BusType.SD
                                || driver.BusType == Drive_Utilities.BusType.USB)
                            {
                                return true;
                            }
                        }
                        else if (volume.DriveType == DriveType.Fixed)
                        {
                            LogWrapper.Logger.Info("driver.BusType : " + driver.BusType);
                            if (driver.BusType == Drive_Utilities.BusType.USB)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        public static bool IsBusTypeAvailable(Volume volume)
        {
            // True as soon as any drive behind any partition reports a nonzero bus code. A volume
            // with no partitions or drives gives false. The volume must not be null, because it is
            // not checked.
            foreach (Partition partition in volume.partitions)
            {
                foreach (DiskDrive driver in partition.Drives)
                {
                    if (driver.BusType != Drive_Utilities.BusType.UNKNOWN)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only Removable or Fixed volumes are examined, and one USB drive behind any partition is
        /// enough to return true.
        /// </summary>
        public static bool IsUSBDriver(Volume volume)
        {
            if ((volume.DriveType == DriveType.Removable) || (volume.DriveType == DriveType.Fixed))
            {
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {
                        if (driver.BusType == Drive_Utilities.BusType.USB)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike findAllSDVolumes, this treats MMC the same as SD, and it looks only at Removable
        /// volumes.
        /// </summary>
        public static bool IsSDDriver(Volume volume)
        {
            if (volume.DriveType == DriveType.Removable)
            {
                foreach (Partition partition in volume.partitions)
                {
                    foreach (DiskDrive driver in partition.Drives)
                    {
                        if ((driver.BusType == Drive_Utilities.BusType.SD) || (driver.BusType == Drive_Utilities.BusType.MMC))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Case-insensitive match of the volume label against the six reserved labels above.
        /// volumeName must be non-null, because Equals is called on it directly.
        /// </summary>
        public static bool IsSYSTEMDriver(Volume volume)
        {
            if (volume.volumeName.Equals(ESP_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    || volume.volumeName.Equals(EXCALIBUR_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    || volume.volumeName.Equals(DDRE_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    || volume.volumeName.Equals(WINRE_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    || volume.volumeName.Equals(OEM_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    || volume.volumeName.Equals(BOOT_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase)
                    )
            {
                LogWrapper.Logger.Info("Volume " + volume.volumeName + "is a System Driver");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enumerates every Win32_LogicalDisk instance and wraps each one in a Volume, keeping the
        /// order WMI returns. Disks whose Description starts with "CD-ROM" are skipped. Disks with
        /// no FileSystem value, such as unformatted volumes or drives without media, are also
        /// skipped. Each call queries WMI afresh, and nothing is cached.
        /// </summary>
        public static List<Volume> findAllVolumes()
        {
            LogWrapper.Logger.Debug("Drive_Utilities.findAllVolumes() enter");
            List<Volume> disks = new List<Volume>();
            ManagementClass mgr = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
            // Get binds the class definition before instances are requested. The privilege option
            // is set after binding but before GetInstances, so it covers the enumeration.
            mgr.Get();
            LogWrapper.Logger.Debug("Drive_Utilities.findAllVolumes() called mgr.Get()");
            mgr.Scope.Options.EnablePrivileges = true;
            ManagementObjectCollection objCol = mgr.GetInstances();
            LogWrapper.Logger.Debug("Drive_Utilities.findAllVolumes() called GetInstances");
            foreach (ManagementObject obj in objCol)
            {
                if (!obj["Description"].ToString().StartsWith("CD-ROM") && obj["FileSystem"] != null)
                {
                    disks.Add(new Volume(obj));
                }
            }
            LogWrapper.Logger.Debug("Drive_Utilities.findAllVolumes() leave");
            return disks;
        }


        /// <summary>
        /// Runs a full findAllVolumes enumeration on every call and returns the first volume whose
        /// label matches case-insensitively. It returns null when none matches.
        /// </summary>
        public static Volume GetVolumeByName(string volName)
        {
            List<Volume> volumeList = findAllVolumes();
            foreach (Volume volume in volumeList)
            {
                if (volume.volumeName.Equals(volName, StringComparison.OrdinalIgnoreCase))
                {
                    return volume;
                }
            }
            return null;
        }

        public static IEnumerable<Volume> findAllUSBVolumes()
        {
            try
            {
                // findAllVolumes runs here, inside the try, when the query is built. The partition
                // and drive steps run only when the caller enumerates the result, so exceptions
                // from them reach the caller instead of this catch. A volume is yielded once for
                // each USB drive entry behind each of its partitions, so it can appear more than
                // once.
                return from vol in findAllVolumes().Cast<Volume>()
                       from part in vol.partitions.Cast<Partition>()
                       from driver in part.Drives.Cast<DiskDrive>()
                       where driver.BusType == Drive_Utilities.BusType.USB
                       select vol;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("Exception occurred when get all USB volume : " + e.ToString());
            }
            // Null is returned only when building the query threw.
            return null;
        }

        public static IEnumerable<Volume> findAllSDVolumes()
        {
            try
            {
                // Matches SD only, not MMC, so the result can differ from what IsSDDriver reports
                // for the same volume. A volume can repeat here for the same reason as in
                // findAllUSBVolumes.
                return from vol in findAllVolumes().Cast<Volume>()
                       from part in vol.partitions.Cast<Partition>()
                       from driver in part.Drives.Cast<DiskDrive>()
                       where driver.BusType == Drive_Utilities.BusType.SD
                       select vol;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("Exception occurred when get all SD volume : " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Calls Eject on the device of every USB drive found behind the volume. A drive that backs
        /// several partitions is reached once per partition, so Eject can run more than once for
        /// it. Drives on other buses are left alone.
        /// </summary>
        public static void ejectDevice(Volume volume)
        {
            foreach (Partition partition in volume.partitions)
            {
                foreach (DiskDrive driver in partition.Drives)
                {
                    if (driver.BusType == Drive_Utilities.BusType.USB)
                    {
                        driver.Device.Eject(false);
                    }
                }
            }
        }
        /// <summary>
        /// Event handler that ignores the event's contents and just stops and restarts the watcher
        /// that raised it. That watcher is found through the sender argument.
        /// </summary>
        public static void WaitForUSBChangeEvent(object sender, EventArrivedEventArgs e)
        {
            ManagementEventWatcher managementEventWatcher = sender as ManagementEventWatcher;
            if (managementEventWatcher != null)
            {
                managementEventWatcher.Stop();
                managementEventWatcher.Start();
            }
            else
            {
                LogWrapper.Logger.Debug("WaitForUSBChangeEvent(),managementEventWatcher is null");
            }
        }

        /// <summary>
        /// Starts a watcher at once for creation of Win32_USBControllerdevice instances. The
        /// watcher is held only in a local variable, so afterwards the handler's sender is the way
        /// to reach it, as WaitForUSBChangeEvent does. Only ManagementException is caught, and any
        /// other exception reaches the caller.
        /// </summary>
        public static void RegisterUsbInsertEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                // WITHIN interval: WMI polls for new instances once per second, so events can
                // arrive up to about a second after the device appears.
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += lisener_handler;

                watcher.Start();
            }
            catch (ManagementException ex)
            {
                LogWrapper.Logger.Error("Failed to start the USB insertion watcher: " + ex);
            }
        }

        /// <summary>
        /// Builds, but does not start, a watcher for creation of Win32_USBHub instances. The result
        /// is null if creation failed, and the caller must subscribe to start it.
        /// </summary>
        public static ManagementEventWatcher CreateUsbDeviceInsertionWatcher()
        {
            const string NAMESPACE_SCOPE = @"root\CIMV2";
            const string EVENT_CLASS_NAME = @"__InstanceCreationEvent";
            const string CONDITION = @"TargetInstance ISA 'Win32_USBHub'";
            TimeSpan interval = TimeSpan.FromSeconds(1);

            return CreateWmiEventWatcher(NAMESPACE_SCOPE, EVENT_CLASS_NAME, interval, CONDITION);
        }

        /// <summary>
        /// Same as the insertion watcher but for deletion events, which fire when a Win32_USBHub
        /// instance disappears.
        /// </summary>
        public static ManagementEventWatcher CreateUsbDeviceDeletionWatcher()
        {
            const string NAMESPACE_SCOPE = @"root\CIMV2";
            const string EVENT_CLASS_NAME = @"__InstanceDeletionEvent";
            const string CONDITION = @"TargetInstance ISA 'Win32_USBHub'";
            TimeSpan interval = TimeSpan.FromSeconds(1);

            return CreateWmiEventWatcher(NAMESPACE_SCOPE, EVENT_CLASS_NAME, interval, CONDITION);
        }

        /// <summary>
        /// Shared factory behind the Create methods. It returns null and logs when scopePath or
        /// eventClassName is null, empty or whitespace. A null condition is allowed and becomes an
        /// empty string. The returned watcher is not started.
        /// </summary>
        public static ManagementEventWatcher CreateWmiEventWatcher(string scopePath, string eventClassName, TimeSpan withinInterval, string condition)
        {
            if (string.IsNullOrWhiteSpace(scopePath))
            {
                LogWrapper.Logger.Error("Failed to create management watcher with a null, empty or pure-whitespace scopePath.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(eventClassName))
            {
                LogWrapper.Logger.Error("Failed to create management watcher with a null, empty or pure-whitespace condition.");
                return null;
            }

            ManagementEventWatcher watcher = null;
            WqlEventQuery query = null;
            string normalizedCondition = string.Empty;

            try
            {
                // Nothing in this try calls Start, so the catch covers only building the scope,
                // query and watcher; connection failures appear later when the watcher is started.
                ManagementScope scope = new ManagementScope(scopePath);
                scope.Options.EnablePrivileges = true;
                // Trims the condition, so " TargetInstance ISA 'X' " becomes "TargetInstance ISA
                // 'X'". The trimmed form is also what the error log shows.
                normalizedCondition = condition?.Trim() ?? string.Empty;

                query = new WqlEventQuery(eventClassName, withinInterval, normalizedCondition);
                watcher = new ManagementEventWatcher(scope, query);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to create management watcher with ManagmentScope:'{0}', EventClassName:'{1}', WithinInterval:'{2} ms' and Condition:'{3}' due to unexpected error: ", scopePath, eventClassName, withinInterval.TotalMilliseconds, normalizedCondition) + ex);

                watcher?.Stop();
                watcher?.Dispose();
                watcher = null;
            }

            return watcher;
        }

        /// <summary>
        /// Silently does nothing if either argument is null. Otherwise it attaches the handler
        /// before calling Start so no early event is missed. An exception thrown by Start is not
        /// caught here. Calling this twice with the same handler attaches it twice.
        /// </summary>
        public static void SubscribeToWmiEventWatcher(EventArrivedEventHandler listener, ManagementEventWatcher watcher)
        {
            if (watcher == null || listener == null)
            {
                return;
            }

            watcher.EventArrived += listener;
            watcher.Start();

            string queryString = watcher.Query?.QueryString ?? string.Empty;
            LogWrapper.Logger.Debug("Event handler to management watcher '" + queryString + "' has been attached successfully.");
        }

        /// <summary>
        /// Only detaches the handler, and the watcher keeps running. Stopping and releasing it is
        /// left to DisposeWmiEventWatcher.
        /// </summary>
        public static void UnsubscribeFromWmiEventWatcher(EventArrivedEventHandler listener, ManagementEventWatcher watcher)
        {
            if (watcher == null || listener == null)
            {
                return;
            }

            // The query text is read before detaching, and it is used only for the log line.
            string queryString = watcher.Query?.QueryString ?? string.Empty;
            watcher.EventArrived -= listener;

            LogWrapper.Logger.Debug("Event handler to management watcher '" + queryString + "' has been detached successfully.");
        }

        /// <summary>
        /// Takes the watcher by ref so the caller's variable is set to null after a successful Stop
        /// and Dispose. If either call throws, the error is logged and the caller's variable keeps
        /// its old reference. A null watcher is a no-op.
        /// </summary>
        public static void DisposeWmiEventWatcher(ref ManagementEventWatcher watcher)
        {
            if (watcher == null)
            {
                return;
            }

            string queryString = string.Empty;

            try
            {
                queryString = watcher.Query?.QueryString ?? string.Empty;
                watcher.Stop();
                watcher.Dispose();
                watcher = null;

                LogWrapper.Logger.Info("Disposed management watcher '" + queryString + "' successfully.");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to dispose management watcher '" + queryString + "' due to unexpected error: " + ex);
            }
        }
        /// <summary>
        /// Watches the storage namespace for any new MSFT_PhysicalDisk instance. Any physical disk
        /// arriving fires the handler, not only SD cards, so the handler must check the bus itself.
        /// The watcher is started and not returned.
        /// </summary>
        public static void RegisterSDInsertEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(Drive_Utilities.STORAGE_NAMESPACE);
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'MSFT_PhysicalDisk'";
                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += lisener_handler;
                watcher.Start();
            }
            catch (ManagementException ex)
            {
                LogWrapper.Logger.Error("Failed to start the SD insertion watcher: " + ex);
            }

        }
        /// <summary>
        /// Deletion counterpart of RegisterSDInsertEventListener, with the same scope, polling
        /// interval and class. It also fires for any physical disk removed.
        /// </summary>
        public static void RegisterSDRemovalEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(Drive_Utilities.STORAGE_NAMESPACE);
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'MSFT_PhysicalDisk'";
                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += lisener_handler;
                watcher.Start();
            }
            catch (ManagementException ex)
            {
                LogWrapper.Logger.Error("Failed to start the SD removal watcher: " + ex);
            }

        }
        /// <summary>
        /// Deletion counterpart of RegisterUsbInsertEventListener. The watcher is started at once
        /// and reachable afterwards only through the event sender.
        /// </summary>
        public static void RegisterUsbRemovalEventListener(EventArrivedEventHandler lisener_handler)
        {
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += lisener_handler;
                watcher.Start();
            }
            catch (ManagementException ex)
            {
                LogWrapper.Logger.Error("Failed to start the USB removal watcher: " + ex);
            }
        }

        /// <summary>
        /// Walks every disk-to-partition association in the storage namespace and loads the disk
        /// and partition each one points to. It returns true for the first pair whose partition
        /// drive letter starts driveRoot and whose disk reports IsReadOnly. For example, driveRoot
        /// "E:\" matches a partition with DriveLetter E. When no pair matches, or any step throws,
        /// the result is false.
        /// </summary>
        public static bool IsReadOnly(string driveRoot)
        {
            LogWrapper.Logger.Info("IsReadOnly function called");
            bool isReadOnly = false;
            try
            {
                ManagementClass driveInfo = new ManagementClass(STORAGE_NAMESPACE + ":" + MSFT_DISKTOPARTITION);
                driveInfo.Get();
                driveInfo.Scope.Options.EnablePrivileges = true;
                ManagementObjectCollection objCol = driveInfo.GetInstances();
                foreach (ManagementObject obj in objCol)
                {
                    // The association properties hold WMI object paths, and each ManagementObject
                    // built from a path is fetched from WMI when its properties are read.
                    ManagementObject diskDriveTaken = new ManagementObject(obj.Properties["Disk"].Value.ToString());
                    ManagementObject partitionTaken = new ManagementObject(obj.Properties["Partition"].Value.ToString());
                    if (diskDriveTaken != null && partitionTaken != null
                        && driveRoot.StartsWith(partitionTaken.Properties["DriveLetter"].Value.ToString(), StringComparison.OrdinalIgnoreCase)
                        && diskDriveTaken.Properties["IsReadOnly"].Value.ToString().Equals("True", StringComparison.InvariantCultureIgnoreCase))
                    {
                        LogWrapper.Logger.Info("IsReadOnly function return with true.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("IsReadOnly function encountered an exception " + ex.ToString());
            }
            LogWrapper.Logger.Info("IsReadOnly function return with " + isReadOnly.ToString());
            return isReadOnly;
        }

        /// <summary>
        /// Despite the name, returns the matching logical disk's Name property (a drive ID such as
        /// "C:"), not its volume label. The serial number is compared case-insensitively, and the
        /// first logical disk with a non-empty Name and an equal serial wins. The result is an
        /// empty string when nothing matches or an error is logged.
        /// </summary>
        public static string VolumeSNtoVolumeLabel(string volumeSN)
        {
            try
            {
                ManagementClass driveInfo = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
                driveInfo.Get();
                driveInfo.Scope.Options.EnablePrivileges = true;
                ManagementObjectCollection objCol = driveInfo.GetInstances();
                foreach (ManagementObject obj in objCol)
                {
                    string serialNumber = obj?["VolumeSerialNumber"]?.ToString();
                    string Label = obj?["Name"]?.ToString();

                    if (!string.IsNullOrEmpty(Label) && string.Equals(serialNumber, volumeSN, StringComparison.OrdinalIgnoreCase))
                    {
                       return Label;
                    }
                } 
                return string.Empty;    //not found in any volume
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to find the label for volume whose serial number is {0} {1}", volumeSN, ex.ToString()));
                return string.Empty;
            }

        }


        /// <summary>
        /// Reduces the path to its root and returns the VolumeSerialNumber of the first logical
        /// disk whose Name starts that root. For example, "D:\data\a.txt" has root "D:\", which
        /// starts with "D:". A relative path has an empty root, and a UNC root matches no drive
        /// Name, so both give an empty string. So do null input and any exception, which is logged.
        /// </summary>
        public static string PathtoVolumeSN(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    string rootPath = Path.GetPathRoot(path);
               
                    if (!string.IsNullOrEmpty(rootPath))
                    {
                        ManagementClass driveInfo = new ManagementClass(CIM_NAMESPACE + ":" + WIN32_LOGICALDISK);
                        driveInfo.Get();
                        driveInfo.Scope.Options.EnablePrivileges = true;
                        ManagementObjectCollection objCol = driveInfo.GetInstances();
                        foreach (ManagementObject obj in objCol)
                        {
                            if (!string.IsNullOrEmpty(obj["Name"].ToString()) && rootPath.StartsWith(obj["Name"].ToString()))
                            {
                                return obj["VolumeSerialNumber"].ToString();
                            }
                        }
                        // not found in any volume;
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Failed to find the serial number for volume with path {0} {1}", path, ex.ToString()));
                return string.Empty;
            }
        }

        /// <summary>
        /// True when some volume both backs this drive, by a case-insensitive prefix match of the
        /// drive name against volume.logicalDrive, and carries the BOOT label. volumeName must be
        /// non-null for every volume checked.
        /// </summary>
        public static bool IsBootDriver(DriveInfo drive,List<Volume> Volumes)
        {
            foreach (Volume volume in Volumes)
            {
                if (drive.Name.StartsWith(volume.logicalDrive, StringComparison.OrdinalIgnoreCase)
                    && volume.volumeName.Equals(BOOT_PARTITION_VOLUMENAME, StringComparison.OrdinalIgnoreCase))
                {
                    LogWrapper.Logger.Info("Volume " + volume.logicalDrive  + "\\" + volume.volumeName + "is a boot Driver");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the volumes that back the drive by the same prefix match and defers to the Volume
        /// overload of IsRemovableDriver for each one. The first removable match returns true.
        /// </summary>
        public static bool IsRemovableDriver(DriveInfo drive, List<Volume> Volumes)
        {
            foreach (Volume volume in Volumes)
            {
                if (drive.Name.StartsWith(volume.logicalDrive, StringComparison.OrdinalIgnoreCase)
                    && IsRemovableDriver(volume) )
                {
                    LogWrapper.Logger.Info("Volume " + volume.logicalDrive + "\\" + volume.volumeName + "is a removable Driver");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cache state for FindHDD. The flag is set before the scan starts, so a scan that throws
        /// still leaves the cached answer false, and the scan is never retried.
        /// </summary>
        private static bool _cachedPrimaryHDD = false;
        private static bool _isPrimaryHDDFound = false;
        private static Object _primaryHDDLock = new Object();
        /// <summary>
        /// Reports whether the machine has at least one ready fixed drive that is neither
        /// BOOT-labelled nor backed by a removable or USB volume. The work is done once under the
        /// lock, and later callers get the cached answer. The early return inside the try still
        /// releases the lock through the finally block.
        /// </summary>
        public static bool FindHDD()
        {
            Monitor.Enter(_primaryHDDLock);
            try
            {
                if (_cachedPrimaryHDD == true)
                {
                    return _isPrimaryHDDFound;
                }
                _cachedPrimaryHDD=true;
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                // Volumes are enumerated once and reused for every drive, instead of querying WMI
                // per drive.
                List<Volume> Volumes = findAllVolumes();
                foreach (DriveInfo d in allDrives)
                {
                    if ((d.IsReady == true) && (d.DriveType == DriveType.Fixed))
                    {
                        LogWrapper.Logger.Debug("Driver: " + d.Name + d.VolumeLabel);
                        if (!IsBootDriver(d, Volumes) && !IsRemovableDriver(d, Volumes))
                        {
                            LogWrapper.Logger.Info("Found a physical driver: " + d.Name);
                            _isPrimaryHDDFound = true;
                            break;
                        }
                    } 
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception raises up calling FindHDD(): " + e);
            }
            finally
            {
                Monitor.Exit(_primaryHDDLock);
            }

            return _isPrimaryHDDFound;
        }

        /// <summary>
        /// Needs a "Win10" entry with at least one critical-file record in OSCriticalFileSettings;
        /// otherwise it returns false. It then returns true on the first internal fixed drive
        /// holding any of those files. Exceptions are logged with their message only, and the
        /// result is false.
        /// </summary>
        public static bool HasValidWin10Partition()
        {
            try
            {
                OSCriticalFileSettings osCriticalFileSettings = new OSCriticalFileSettings();

                if (!osCriticalFileSettings.ContainsKey("Win10"))
                {
                    LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                    return false;
                }
                else if (osCriticalFileSettings["Win10"].Count == 0)
                {
                    LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                    return false;
                }

                List<string> listInternalHDD = GetsAllValidInternalHDDNames();
                for (int i = 0; i < listInternalHDD.Count; i++)
                {
                    if (IdentifyPartition(listInternalHDD[i], osCriticalFileSettings["Win10"]))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("Error occured while verifying windows 10 partition. Error: " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Verifys is partition contain Operating system.
        /// </summary>
        private static bool IdentifyPartition(string argDriveRootName, List<OSIdentityDatum> argCriticalFiles)
        {
            bool found = false;
            // One existing file is enough, and an empty list gives false. FileRelativePath must
            // really be relative, because Path.Combine drops the drive root when its second
            // argument is rooted.
            for (int i = 0; i < argCriticalFiles.Count; i++)
            {
                string criticalFileRelativePath = argCriticalFiles[i].FileRelativePath;
                if (File.Exists(Path.Combine(argDriveRootName, criticalFileRelativePath)))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// provide all internal driver name.
        /// </summary>
        /// <returns></returns>
        private static List<string> GetsAllValidInternalHDDNames()
        {
            // The list holds drive root names such as "D:\" in DriveInfo order.
            List<string> listFixedDrivesWithCwindows = new List<string>();

            bool ismainUIInPEEnvironment = false;
            string cWindowsHDDRootName = string.Empty;
            // Only when the running product name is "MainUI" is the root of the system directory
            // looked up, so that its drive can be left out of the result.
            if (System.Windows.Forms.Application.ProductName == "MainUI")
            {
                ismainUIInPEEnvironment = true;
                DirectoryInfo cWindowsInfo = new DirectoryInfo(Environment.SystemDirectory);
                cWindowsHDDRootName = cWindowsInfo.Root.Name;
            }

            DriveInfo[] allDrives = DriveInfo.GetDrives();
            for (int i = 0; i < allDrives.Length; i++)
            {
                string driverName = allDrives[i].Name;
                // A drive is kept only if it is ready and both DriveInfo and
                // DeviceAPI.GetDriveType report it as Fixed. A drive the two sources disagree on
                // is dropped.
                if ((allDrives[i].IsReady == true) && (allDrives[i].DriveType == DriveType.Fixed) && (DeviceAPI.GetDriveType(driverName) == (uint)DriveType.Fixed))
                {
                    // Outside MainUI every qualifying drive is kept. Under MainUI the
                    // system-directory root is excluded; for example, "C:\" is skipped when the
                    // system directory is C:\Windows.
                    if (!ismainUIInPEEnvironment || !(cWindowsHDDRootName == driverName))
                    {
                        listFixedDrivesWithCwindows.Add(driverName);
                    }
                }
            }

            return listFixedDrivesWithCwindows;
        }
        /// <summary>
        /// Returns the DeviceIDs of every logical disk whose label equals volumeName. For null or
        /// empty input it returns null. When nothing matches it returns an empty array.
        /// </summary>
        public static string[] GetLogicalDiskID(string volumeName)
        {
            string[] ids = null;
            if (string.IsNullOrEmpty(volumeName))
            {
                LogWrapper.Logger.Error("GetLogicalDiskID:No VolumeName found");
                return ids;
            }

            Win32_Logicaldisk.LogicaldiskCollection logicalDisks
                = Win32_Logicaldisk.GetInstances(
                    string.Format("VolumeName = '{0}'",
                    volumeName.Replace("\\", "\\\\").Replace("'", "\\'")),
                    new string[] { "DeviceID" });

            if (logicalDisks.Count > 1)
            {
                LogWrapper.Logger.Info(
                    string.Format("GetLogicalDiskID:{0} disks with VolumeName={1} found",
                    logicalDisks.Count,
                    volumeName));
            }

            // The array is sized from the collection count and filled in enumeration order. An
            // entry with a missing DeviceID is logged but still stored, as null or empty, at its
            // index.
            int totalCount = logicalDisks.Count;
            int currentIndex = 0;
            ids = new string[totalCount];

            foreach (Win32_Logicaldisk ld in logicalDisks)
            {
                string deviceID = ld.DeviceID;
                if (string.IsNullOrEmpty(deviceID))
                {
                    LogWrapper.Logger.Error(
                        string.Format("Could not find DeviceID for the {0} of {1} disk With VolumeName={2}",
                        currentIndex,
                        logicalDisks.Count,
                        volumeName));
                }

                LogWrapper.Logger.Info("DeviceID=" + deviceID);
                ids[currentIndex++] = deviceID;
            }
            return ids;
        }

        /// <summary>
        /// Resolves a drive ID to its physical disk model in two passes. First, the
        /// logical-disk-to-partition associations give the partition's DiskIndex. Second, that
        /// index is matched against Win32_DiskDrive.Index. An empty string is returned, after
        /// logging, if the ID is empty, no association matches, or no drive or model is found.
        /// </summary>
        public static string GetDiskDriveModel(string logicalDiskID)
        {
            string model = string.Empty;

            if (string.IsNullOrEmpty(logicalDiskID))
            {
                LogWrapper.Logger.Error("GetDiskDriveModel: logicalDiskID can not be null or empty");
                return model;
            }

            uint? diskIndex = null;
            foreach (Win32_LogicalDiskToPartition dtp in Win32_LogicalDiskToPartition.GetInstances(new string[] { "Antecedent", "Dependent" }))
            {
                // Each association holds object paths, and these are wrapped to read the logical
                // disk's DeviceID and, on a match, the partition's DiskIndex. The first
                // association whose DeviceID matches case-insensitively wins.
                Win32_Logicaldisk ld = new Win32_Logicaldisk(dtp.Dependent);
                if (ld.DeviceID.Equals(logicalDiskID, StringComparison.OrdinalIgnoreCase))
                {
                    Win32_DiskPartition dp = new Win32_DiskPartition(dtp.Antecedent);
                    diskIndex = dp.DiskIndex;
                    break;
                }
            }

            if (!diskIndex.HasValue)
            {
                LogWrapper.Logger.Error("GetDiskDriveModel: can not find DiskIndex with LogicalDisk.DeviceID=" + logicalDiskID + " in Win32_LogicalDiskToPartition");
                return model;
            }

            // Only Index and Model are requested. The first drive whose Index equals the
            // partition's DiskIndex supplies the model, and a null Model leaves the result null.
            foreach (Win32_Diskdrive diskDrive in Win32_Diskdrive.GetInstances(new string[] { "Index", "Model" }))
            {
                if (diskDrive.Index == diskIndex)
                {
                    model = diskDrive.Model?.ToString();
                    LogWrapper.Logger.Info("Model=" + model);
                    break;
                }
            }

            if (string.IsNullOrEmpty(model))
            {
                LogWrapper.Logger.Error(String.Format("GetDiskDriveModel: can not find the Model or Index with Win32_Diskdrive.Index={0} in Win32_DiskDrive", diskIndex));
            }
            return model;
        }
    }

}
