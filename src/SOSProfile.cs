using System;
using System.Collections.Generic;
using SoltaDor;

namespace utilities
{
    /// <summary>
    /// The partition types and the files that identify each SOS partition.
    /// </summary>
    public static class SOSProfile
    {
        /// <summary>
        /// UNKNOWN has no entry in dellsupport_crit_paths.
        /// </summary>
        public enum SOSBASE
        {
            WINPE,
            UBUNTU,
            UNKNOWN
        }

        public static readonly Guid PARTITION_SYSTEM_GUID = PartitionInfoMng.PARTITION_SYSTEM_GUID;
        public static readonly Guid PARTITION_MSFT_RECOVERY_GUID = PartitionInfoMng.PARTITION_MSFT_RECOVERY_GUID;
        /// <summary>
        /// MOUNTABLE_TORRITIX_SUPPORT_GUID is the recovery GUID, so this equals
        /// PARTITION_MSFT_RECOVERY_GUID.
        /// </summary>
        public static readonly Guid TORRITIX_SUPPORT_RECOVERY_GUID = PartitionInfoMng.MOUNTABLE_TORRITIX_SUPPORT_GUID;
        public static readonly Guid TORRITIX_SUPPORT_OEM_GUID = PartitionInfoMng.TORRITIX_SUPPORT_GUID;

        public static readonly List<string> esp_crit_paths = new List<string>() { @"EFI\Torritix\SOS\BCD" };
        public static readonly List<string> img_crit_paths = new List<string>() { @"sources\install.wim" };
        public static readonly List<string> img_altr_paths = new List<string>() { @"sources\install.swm" };
        public static readonly List<string> cld_crit_paths = new List<string>() { @"ProgramData\Torritix\SARemediation\cloudsos" };
        /// <summary>
        /// Holds the same list instance as the shared WinRE key files, so a change to either is
        /// seen by both.
        /// </summary>
        public static readonly List<string> wre_crit_paths = SharedConstantsWinRE.winre_key_files;

        /// <summary>
        /// Indexing with SOSBASE.UNKNOWN throws KeyNotFoundException. Use TryGetValue when the base
        /// is not known.
        /// </summary>
        public static readonly Dictionary<SOSBASE, List<string>> dellsupport_crit_paths = new Dictionary<SOSBASE, List<string>>()
        {
            { SOSBASE.WINPE, SharedConstantsWinRE.dsp_key_files },
            { SOSBASE.UBUNTU, new List<string>() { @"casper\vmlinuz", @"casper\initrd" } }
        };
    }
}
