/*
 * Keeps process-wide drive roots per partition type, maps volume labels to and from partition
 * types, and reads the boot source drive from the local machine registry. Roots live in one static
 * dictionary seeded with "?" for the four mountable types. SetMountedDriveRoot accepts only those
 * four types, while SetDriveRootPaths assigns roots by position in PartitionType order.
 * GetMountedDriveRoot turns "?" and blanks into null, and CombineDriveRootPathStrs spells them
 * out. SOSExternalBootDrive stays null until GetSourceDrive has run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SoltaDor
{
    public static class PartitionInfoMng
    {
        /// <summary>
        /// Marker for an unknown root; GetMountedDriveRoot reports it as null.
        /// </summary>
        const string param_invalid_drive_root = @"?";
        const string SOURCEDRIVE_SUBKEY = @"SYSTEM\CurrentControlSet\Control";
        const string SOURCEDRIVE_VALUENAME = "PEBootRamdiskSourceDrive";
        static Dictionary<PartitionType, string> _partRootPaths = new Dictionary<PartitionType, string>();
        static string _sosExternalBootDrive = null;

        /// <summary>
        /// The marker is not blank, so SetMountedDriveRoot accepts it and every mountable type has
        /// a key from the start.
        /// </summary>
        static PartitionInfoMng()
        {
            SetMountedDriveRoot(PartitionType.TorritixSupport, param_invalid_drive_root);
            SetMountedDriveRoot(PartitionType.ESP, param_invalid_drive_root);
            SetMountedDriveRoot(PartitionType.Image, param_invalid_drive_root);
            SetMountedDriveRoot(PartitionType.HDDTorritixSupport, param_invalid_drive_root);
        }

        #region Static GUIDS
        /// <summary>
        /// {ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}
        /// </summary>
        public static readonly Guid PARTITION_BASIC_DATA_GUID = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
        /// <summary>
        /// ESP    c12a7328-f81f-11d2-ba4b-00a0c93ec93b
        /// </summary>
        public static readonly Guid PARTITION_SYSTEM_GUID = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        /// <summary>
        /// OS(RE Tools) de94bba4-06d1-4d40-a16a-bfd50179d6ac
        /// </summary>
        public static readonly Guid PARTITION_MSFT_RECOVERY_GUID = new Guid("de94bba4-06d1-4d40-a16a-bfd50179d6ac");
        /// <summary>
        /// {79FF1BC4-300C-4CEA-9781-9C6F07B8F382}
        /// </summary>
        public static readonly Guid TORRITIX_SUPPORT_GUID = new Guid("79FF1BC4-300C-4CEA-9781-9C6F07B8F382");
        /// <summary>
        /// Alias of the recovery partition GUID, not of TORRITIX_SUPPORT_GUID.
        /// </summary>
        public static readonly Guid MOUNTABLE_TORRITIX_SUPPORT_GUID = PARTITION_MSFT_RECOVERY_GUID;
        #endregion Static GUIDS

        #region Volume Lables
        static readonly string volume_lable_TorritixSupport = "DELLSUPPORT";
        static readonly string volume_lable_ESP = "ESP";
        static readonly string volume_lable_IMAGE = "Image";
        static readonly string volume_lable_MSR = "MSR";
        static readonly string volume_lable_WINRETOOLS = "WINRETOOLS";
        static readonly string volume_lable_OS = "OS";
        #endregion Volume Lables

        #region ENV Variable key names
        static readonly string env_root_DS = "SADriveRootTorritixSupport";
        static readonly string env_root_ESP = "SADriveRootESP";
        static readonly string env_root_IMAGE = "SADriveRootIMAGE";
        #endregion ENV Variable key names

        /// <summary>
        /// Null until GetSourceDrive finds the Control subkey; after that it holds whatever that
        /// call read, possibly null.
        /// </summary>
        public static string SOSExternalBootDrive
        {
            get
            {
                return _sosExternalBootDrive;
            }
        }

        /// <summary>
        /// TorritixSupport and HDDTorritixSupport share one label; every other type, including MSR,
        /// OS, WinreTools and Unknown, falls back to the ESP label.
        /// </summary>
        public static string GetVolumeLabel(PartitionType partitionType)
        {
            string ret;
            if (partitionType == PartitionType.TorritixSupport)
            {
                ret = volume_lable_TorritixSupport;
            }
            else if (partitionType == PartitionType.Image)
            {
                ret = volume_lable_IMAGE;
            }
            else if (partitionType == PartitionType.HDDTorritixSupport)
            {
                ret = volume_lable_TorritixSupport;
            }
            else
            {
                ret = volume_lable_ESP;
            }
                


            return ret;
        }

        /// <summary>
        /// Returns false and stores nothing for a null, empty or whitespace root, or for a type
        /// outside the four mountable ones; an existing entry is overwritten.
        /// </summary>
        public static bool SetMountedDriveRoot(PartitionType partitionType, string mountedDriveRoot)
        {
            bool ret;
            if (String.IsNullOrWhiteSpace(mountedDriveRoot))
            {
                ret = false;
            }
            else
            {
                ret = true;
                if ((partitionType != PartitionType.TorritixSupport)
                        && (partitionType != PartitionType.Image)
                        && (partitionType != PartitionType.ESP)
                        && (partitionType != PartitionType.HDDTorritixSupport))
                {
                    ret = false;
                }

                if (ret)
                {
                    _partRootPaths[partitionType] = mountedDriveRoot;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gives null for a type never stored, a blank entry or the marker, so callers need only a
        /// null check; right after the static constructor, ESP yields null until a real root such
        /// as E:\ is set.
        /// </summary>
        public static string GetMountedDriveRoot(PartitionType partitionType)
        {
            string ret = null;

            if (_partRootPaths.ContainsKey(partitionType))
            {
                ret = _partRootPaths[partitionType];
                if (String.IsNullOrWhiteSpace(ret) || (ret == param_invalid_drive_root))
                {
                    ret = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// Walks every PartitionType value in declaration order and appends a space plus its root,
        /// using the marker for absent types; with only the constructor's seeds the result is " ? ?
        /// ? ? ? ? ? ?", eight entries after a leading space.
        /// </summary>
        public static string CombineDriveRootPathStrs()
        {
            string ret = String.Empty;
            string onePath;

            foreach (PartitionType p in Enum.GetValues(typeof(PartitionType)))
            {
                if (_partRootPaths.ContainsKey(p))
                {
                    onePath = _partRootPaths[p];
                }
                else
                {
                    onePath = param_invalid_drive_root;
                }

                ret += (" " + onePath);
            }

            return ret;
        }

        public static void SetDriveRootPaths(string[] drvRoots)
        {
            string logTxt = String.Empty;
            if (drvRoots != null)
            {
                for (int i = 0; i < drvRoots.Length; i++)
                {
                    logTxt += (" [" + drvRoots[i] + "]");
                }
            }

            // Null or empty input leaves every stored root unchanged.
            if (drvRoots == null || drvRoots.Length == 0)
            {
                return;
            }

            // Entry i goes to the i-th PartitionType value, so ["F:\", "S:\"] sets TorritixSupport
            // to F:\ and ESP to S:\ and leaves the rest; entries past the eighth are ignored, and
            // unlike SetMountedDriveRoot there is no blank or type check.
            int index = 0;
            foreach (PartitionType p in Enum.GetValues(typeof(PartitionType)))
            {
                _partRootPaths[p] = drvRoots[index];
                index++;
                if (index >= drvRoots.Length)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the subkey is missing or reading fails, but null when the
        /// subkey exists without the value, because GetValue then yields null; only a found subkey
        /// updates the cached SOSExternalBootDrive.
        /// </summary>
        public static string GetSourceDrive()
        {
            string sourceDrive = String.Empty;
            RegistryKey hklmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

            RegistryKey registryKey = null;

            try
            {
                registryKey = hklmBaseKey.OpenSubKey(SOURCEDRIVE_SUBKEY);

                if (registryKey != null)
                {
                    // A value stored as a non-string type makes this cast throw, and the catch
                    // then leaves an empty result and the cache unchanged.
                    sourceDrive = (string)registryKey.GetValue(SOURCEDRIVE_VALUENAME);
                    _sosExternalBootDrive = sourceDrive;
                    registryKey.Close();
                }
            }
            catch
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            hklmBaseKey.Close();
            return sourceDrive;
        }

        /// <summary>
        /// Labels match exactly and case-sensitively; HDDTorritixSupport is never returned because
        /// its shared label matches TorritixSupport first, and null or unmatched labels give
        /// Unknown.
        /// </summary>
        public static PartitionType GetPartitionType(string argPartitionLabel)
        {
            if (argPartitionLabel == volume_lable_TorritixSupport)
            {
                return PartitionType.TorritixSupport;
            }
            else if (argPartitionLabel == volume_lable_ESP)
            {
                return PartitionType.ESP;
            }
            else if (argPartitionLabel == volume_lable_IMAGE)
            {
                return PartitionType.Image;
            }
            else if (argPartitionLabel == volume_lable_MSR)
            {
                return PartitionType.MSR;
            }
            else if (argPartitionLabel == volume_lable_OS)
            {
                return PartitionType.OS;
            }
            else if (argPartitionLabel == volume_lable_WINRETOOLS)
            {
                return PartitionType.WinreTools;
            }

            return PartitionType.Unknown;
        }
    }
}
