/*
 * Identifies a partition by the DiskNumber and PartitionNumber properties of a WMI
 * ManagementObject, with -1 meaning unset. Equality compares both numbers, so instances can serve
 * as set or dictionary keys.
 */
using LogWrapper;
using System;
using System.Management;

namespace utilities
{
    public class PartitionPos
    {
        public const int Invalid_Index = -1;
        public int disk_ind = PartitionPos.Invalid_Index;
        public int part_ind = PartitionPos.Invalid_Index;
        /// <summary>
        /// A null argument leaves both indexes at -1; unlike assign, conversion errors here
        /// propagate without being logged.
        /// </summary>
        public PartitionPos(ManagementObject obj = null)
        {
            if (obj != null)
            {
                disk_ind = Convert.ToInt32(obj["DiskNumber"]);
                part_ind = Convert.ToInt32(obj["PartitionNumber"]);
            }
        }
        public void assign(ManagementObject obj)
        {
            try
            {
                disk_ind = Convert.ToInt32(obj["DiskNumber"]);
                part_ind = Convert.ToInt32(obj["PartitionNumber"]);
            }
            catch (Exception ex)
            {
                // The error is logged at fatal level before being rethrown to the caller.
                Logger.Fatal("PartitionPos.assign Exception:" + ex);
                throw ex;
            }
        }
        public override bool Equals(Object obj)
        {
            bool rtv = false;
            PartitionPos o = obj as PartitionPos;
            if (o != null)
            {
                rtv = ((o.disk_ind == disk_ind) && (o.part_ind == part_ind));
            }
            return rtv;
        }
        public override int GetHashCode()
        {
            // Disk 1, partition 2 gives 1 + 32 = 33. Pairs can collide, such as disk 16, partition
            // 0 and disk 0, partition 1, but Equals still tells them apart.
            return disk_ind + (part_ind << 4);                         
        }
        public override string ToString()
        {
            return "PartitionPos {disk:" + disk_ind.ToString() +", part:"+ part_ind.ToString()+"}";
        }
    }
}
