/*
 * Finds the disk drives behind one WMI disk partition by scanning every
 * Win32_DiskDriveToDiskPartition association and keeping those whose Dependent path equals the
 * partition's path. Each matching Antecedent path becomes a DiskDrive, whose constructor runs its
 * own physical-disk and device lookups.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace utilities
{
    public class Partition
    {
        private ManagementObject _diskpartitionObject;
        private System.Collections.Generic.List<DiskDrive> _drives;

        public Partition(ManagementObject partitionObj)
        {
            _diskpartitionObject = partitionObj;
            _drives = new List<DiskDrive>();

            using ManagementClass winDiskdrive2Partition = new ManagementClass(Drive_Utilities.CIM_NAMESPACE + ":" + Drive_Utilities.WIN32_DISKDRIVETODISKPARTITION);
            winDiskdrive2Partition.Get();
            winDiskdrive2Partition.Scope.Options.EnablePrivileges = true;

            ManagementPath mgmtpath = _diskpartitionObject.Path;
            using ManagementObjectCollection links = winDiskdrive2Partition.GetInstances();
            foreach (ManagementObject win32Partition2diskdrive in links)
            {
                // Compares full object paths ignoring case and keeps every match, so Drives is
                // empty when no association names this partition.
                if (String.Equals(mgmtpath.Path, win32Partition2diskdrive["Dependent"].ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    ManagementObject driveObj = new ManagementObject(win32Partition2diskdrive["Antecedent"].ToString());
                    _drives.Add(new DiskDrive(driveObj));
                }
            }
        }
        public List<DiskDrive> Drives
        {
            get { return _drives; }
        }
    }
}
