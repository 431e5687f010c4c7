/*
 * Locates, mounts and unmounts disk partitions and volumes on Windows through the WMI storage
 * classes and native calls. Volumes are found by label, by a GUID inside a Win32_Volume DeviceID,
 * or by drive letter among MSFT_Partition instances, then attached to a directory with
 * AddMountPoint and detached with DeleteVolumeMountPoint. The CompID-based TryMountPartition and
 * TryUnmountPartition pair routes component partitions to SymlnkBroker helpers that are handed a
 * directory path, and unmounting those components just removes that directory. The nested finder
 * classes record a partition object and an access path under a fixed folder in common application
 * data. TestMountPartition and DoDspActions wrap work between a mount and an unmount so the
 * directory is released afterwards.
 */
using System;

namespace utilities
{
    public class PartitionHelper
    {
        /// <summary>
        /// Native object path of a partition by disk and partition index; disk 0, partition 2
        /// becomes \Device\Harddisk0\Partition2, which GetSymbolicLinkTarget opens as a symbolic
        /// link.
        /// </summary>
        private const string HardPartInfoFmt = "\\Device\\Harddisk{0}\\Partition{1}";

        /// <summary>
        /// Matches a GUID written as 8-4-4-4-12 hex digits joined by dashes, anywhere in the text;
        /// find_by_guid uses it to pull the bare GUID out of a longer volume name.
        /// </summary>
        private static System.Text.RegularExpressions.Regex RxGUID =
          new System.Text.RegularExpressions.Regex(@"([0-9a-fA-F]){8}(-([0-9a-fA-F]){4}){3}-([0-9a-fA-F]){12}");

        /// <summary>
        /// WMI namespace of the storage management classes; MSFT_Volume and MSFT_Partition are
        /// reached by appending ':' and the class name.
        /// </summary>
        const string mng_storage_namespace = @"\\.\ROOT\Microsoft\Windows\Storage";
        const string mng_class_vol_path = mng_storage_namespace + ":MSFT_Volume";
        /// <summary>
        /// Property names read from MSFT_Volume instances; DriveLetter is also read from
        /// MSFT_Partition instances in find_partition_by_letter.
        /// </summary>
        const string vol_prop_DriveLetter = "DriveLetter";
        const string vol_prop_FileSystemLabel = "FileSystemLabel";
        const string vol_prop_Path = "Path";
        const string vol_prop_Size = "Size";

        /// <summary>
        /// Every member is static or a nested type, so the constructor is private and no instance
        /// is created.
        /// </summary>
        private PartitionHelper()
        {
        }

        /// <summary>
        /// Components that TryMountPartition and TryUnmountPartition switch on; SOSWIM and WREWIM
        /// have no case there, so they reach the default branch and give false.
        /// </summary>
        public enum CompID
        {
            ESP, SOS, WRE, SOSWIM, WREWIM, IMAGE,
        }

        /// <summary>
        /// Snapshot of one MSFT_Volume instance as read by listAllVolumes; the setters are private,
        /// so the values come only from the constructor.
        /// </summary>
        public class VolumeInfo
        {
            public char Driverletter { get; private set; }
            public string Label { get; private set; }
            public string VolPath { get; private set; }
            public ulong VolSize { get; private set; }

            public VolumeInfo(char driverletter, string label, string volPath, ulong volSize)
            {
                Driverletter = driverletter;
                Label = label;
                VolPath = volPath;
                VolSize = volSize;
            }
            public override string ToString()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("VolumeInfo {");
                sb.Append(" Driverletter:" + Driverletter)
                        .Append(", Label:" + Label)
                        .Append(", VolPath:" + VolPath)
                        .Append(", VolSize:" + VolSize)
                        .Append(" }");
                return sb.ToString();
            }
        }

        /// <summary>
        /// The out list is always a new list holding one VolumeInfo per MSFT_Volume instance, in
        /// the order WMI enumerates them.
        /// </summary>
        public static void listAllVolumes(out System.Collections.Generic.List<VolumeInfo> volumes)
        {
            LogWrapper.Logger.Info("listAllVolumes() enter");
            volumes = new System.Collections.Generic.List<VolumeInfo>();
            System.Management.ManagementClass _mng_vol_cls =
                            new System.Management.ManagementClass(mng_class_vol_path);
            System.Management.ManagementObjectCollection mng_cls_objs =
                            _mng_vol_cls.GetInstances();
            LogWrapper.Logger.Info("listAllVolumes() GetInstances completed");

            foreach (System.Management.ManagementObject volObj in mng_cls_objs)
            {
                // A volume with no letter or label gets '\0' or an empty string instead of null;
                // Size is unboxed directly to ulong, so an instance without a Size value throws
                // out of this method.
                char driverletter = ((volObj[vol_prop_DriveLetter] == null) ? '\x0000' : ((char)volObj[vol_prop_DriveLetter]));
                string label = (volObj[vol_prop_FileSystemLabel] == null) ? System.String.Empty : ((string)volObj[vol_prop_FileSystemLabel]);
                string vol_path = ((string)volObj[vol_prop_Path]);
                ulong vol_size = ((ulong)volObj[vol_prop_Size]);
                VolumeInfo volInfo = new VolumeInfo(driverletter, label, vol_path, vol_size);
                LogWrapper.Logger.Info("listAllVolumes Vol driverletter:" + driverletter + ", label:" + label
                                        + ", volSize:" + vol_size + ", volPath:" + vol_path);
                volumes.Add(volInfo);
            }
            LogWrapper.Logger.Info("listAllVolumes() leave");
        }

        /// <summary>
        /// Using Microsoft.WMI.Storage.Win32_Volume in /ManagedHal/Dependency/ManagedWMI/x64/ManagedWMI.dll
        /// Original Volume.Format() doesn't work correct.
        /// </summary>
        public static bool formatVolume(string TargetLabel, uint ClusterSize, bool EnableCompression, string FileSystem, string Label, bool QuickFormat, uint Version)
        {
            LogWrapper.Logger.Info("formatVolume() enter");
            bool bRet = false;
            Microsoft.WMI.Storage.Win32_Volume winVol = null;
            // Takes the first Win32_Volume whose label equals TargetLabel ignoring case;
            // TargetLabel is the receiver of Equals, so a null TargetLabel throws here, outside
            // the try block.
            foreach (Microsoft.WMI.Storage.Win32_Volume volTemp in Microsoft.WMI.Storage.Win32_Volume.GetInstances())
            {
                if (TargetLabel.Equals(volTemp.Label, System.StringComparison.OrdinalIgnoreCase))
                {
                    winVol = volTemp;
                    break;
                }
            }

            // When no volume matches, false is returned and nothing is formatted.
            if (winVol == null)
            {
                LogWrapper.Logger.Error("The Volume Could not be found");
                return bRet;
            }

            try
            {
                // The volume's own BlockSize is passed as the cluster size; a non-zero return from
                // Format means failure, and an exception is logged and also leaves the result
                // false.
                if (winVol.Format((uint)winVol.BlockSize, EnableCompression, FileSystem, Label, QuickFormat, Version) != 0)
                {
                    LogWrapper.Logger.Info("Format Failed.");
                    bRet = false;
                }
                else
                {
                    LogWrapper.Logger.Info("Formatted.");
                    bRet = true;
                }
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Exception while Formatting the Volume: {0}", ex.Message));
            }

            LogWrapper.Logger.Info("formatVolume() leave");
            return bRet;
        }

        public static bool TryMountPartition(CompID part, string path, System.Collections.Generic.List<string> targetKeyFiles = null)
        {
            bool bRet = false;
            try
            {
                // Any existing directory at path is first deleted recursively, contents included,
                // so each mount starts without what an earlier mount left there.
                if (System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.Delete(path, true);
                }

                switch (part)
                {
                    // Only SOS reports its helper's own result; WRE, ESP and IMAGE count as
                    // success unless their helper throws, and the catch turns a throw into false.
                    case CompID.SOS:
                        bRet = mount_dellsupport(path, null, true, targetKeyFiles);
                        break;
                    case CompID.WRE:
                        mount_wre(path, targetKeyFiles);
                        bRet = true;
                        break;
                    case CompID.ESP:
                        mount_esp(path);
                        bRet = true;
                        break;
                    case CompID.IMAGE:
                        mount_img(path, targetKeyFiles);
                        bRet = true;
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("TryMountPartition() Exception:" + ex);
            }
            return bRet;
        }

        public static bool TryUnmountPartition(CompID part, string path)
        {
            bool bRet = false;
            try
            {
                // A missing directory counts as already unmounted and returns true for every
                // component, including those with no case below.
                if (!System.IO.Directory.Exists(path))
                {
                    return true;
                }

                // Each known component is unmounted by removing its directory through the matching
                // umount_* helper; components without a case give false.
                switch (part)
                {
                    case CompID.SOS:
                        umount_dellsupport(path);
                        bRet = true;
                        break;
                    case CompID.WRE:
                        umount_wre(path);
                        bRet = true;
                        break;
                    case CompID.ESP:
                        umount_esp(path);
                        bRet = true;
                        break;
                    case CompID.IMAGE:
                        umount_img(path);
                        bRet = true;
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("TryUnmountPartition() Exception:" + ex);
            }
            return bRet;
        }

        public static bool TestMountPartition(CompID part, string path, System.Collections.Generic.List<string> targetKeyFiles = null)
        {
            // Clears any leftover mount first and removes the new one afterwards, so only the
            // mount result is returned; both unmount results are ignored.
            TryUnmountPartition(part, path);
            bool bRet = TryMountPartition(part, path, targetKeyFiles);
            TryUnmountPartition(part, path);
            return bRet;
        }

        public static System.Management.ManagementObject find_by_label(string keyword)
        {
            System.Management.ManagementObject obj_volume = null;

            string class_vol = "MSFT_Volume";

            // A null, empty or whitespace keyword returns null without querying WMI.
            if (string.IsNullOrEmpty(keyword) || string.IsNullOrWhiteSpace(keyword))
            {
                return obj_volume;
            }

            System.Management.ManagementClass volClass = new System.Management.ManagementClass(mng_storage_namespace + ":" + class_vol);
            foreach (System.Management.ManagementObject obj in volClass.GetInstances())
            {
                // Returns the first MSFT_Volume whose FileSystemLabel equals the keyword ignoring
                // case; Convert.ToString turns a missing label into an empty string, so unlabelled
                // volumes never match a non-blank keyword.
                if (keyword.Equals(System.Convert.ToString(obj[vol_prop_FileSystemLabel]), System.StringComparison.OrdinalIgnoreCase))
                {
                    return obj;
                }
            }
            return obj_volume;
        }

        public static PartitionPos find_partition_by_letter(string ltr)
        {
            string class_partition = "MSFT_Partition";
            PartitionPos pos = new PartitionPos(null);

            System.Management.ManagementClass partClass = new System.Management.ManagementClass(mng_storage_namespace + ":" + class_partition);
            foreach (System.Management.ManagementObject obj_ in partClass.GetInstances())
            {
                // Convert.ToInt32 turns a missing MbrType into 0, so partitions without an MbrType
                // value pass this filter along with those whose MbrType is 0.
                int mbrtype = System.Convert.ToInt32(obj_["MbrType"]);
                if (mbrtype == 0)
                {
                    // ltr must equal the partition's DriveLetter text apart from case, so "c"
                    // matches a partition lettered C, but "C:" does not.
                    if (ltr.Equals(obj_[vol_prop_DriveLetter].ToString(), System.StringComparison.OrdinalIgnoreCase))
                    {
                        // On a match the position is filled from the partition object; when
                        // nothing matches, null is returned rather than the empty position.
                        pos.assign(obj_);
                        return pos;
                    }
                }
            }
            return null;
        }

        public static System.Management.ManagementObjectCollection find_by_guid(string keyword)
        {
            // If the keyword contains a GUID, only that GUID is kept, so a longer volume name is
            // cut down to its 8-4-4-4-12 part; otherwise the keyword is used whole.
            if (0 < RxGUID.Match(keyword).Value.Length)
            {
                keyword = RxGUID.Match(keyword).Value;
            }
            // Backslashes and single quotes are escaped so the keyword can sit inside the quoted
            // WQL LIKE pattern below.
            keyword = keyword.Replace("\\", "\\\\").Replace("'", "\\'");
            System.Management.ManagementObjectSearcher mng_obj_searcher = new System.Management.ManagementObjectSearcher
              (String.Format("select * from Win32_Volume where DeviceID like '%{0}%'", keyword));
            // Returns every Win32_Volume whose DeviceID contains the keyword; the callers decide
            // what zero or several matches mean.
            return mng_obj_searcher.Get();
        }

        public static string get_mp_by_guid(string keyword)
        {
            System.Management.ManagementObjectCollection objs = find_by_guid(keyword);
            System.Collections.IEnumerator objs_enum = objs.GetEnumerator();

            // Only the first match is used: its Name is taken as the mount path and returned only
            // if that directory exists, otherwise null.
            if (objs_enum.MoveNext())
            {
                string mp = ((System.Management.ManagementObject)objs_enum.Current).GetPropertyValue("Name").ToString();
                if (System.IO.Directory.Exists(mp))
                {
                    return mp;
                }
            }
            return null;
        }

        public static string mount_by_label(string keyword, string mountpoint)
        {
            return mount(find_by_label(keyword), mountpoint);
        }

        public static string mount_by_guid(string keyword, string mountpoint)
        {
            // The GUID variant goes through the collection overload of mount, which requires
            // exactly one matching volume.
            return mount(find_by_guid(keyword), mountpoint);
        }

        public static string create_mp_dir(string dirname, string basename)
        {
            // Null or empty parts throw before anything is created; names of only whitespace pass
            // these checks.
            if ((dirname == null) || (dirname == String.Empty))
            {
                throw new Exception("Invalid directoy name");
            }
            if ((basename == null) || (basename == String.Empty))
            {
                throw new Exception("Invalid base name");
            }

            string path = System.IO.Path.Combine(dirname, basename);

            // CreateDirectory also succeeds when the directory already exists; its attributes are
            // then set to hidden directory, replacing any others, and the combined path is
            // returned.
            System.IO.DirectoryInfo mountpoint = System.IO.Directory.CreateDirectory(path);
            mountpoint.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory;
            return path;
        }

        public static void remove_mp_dir(string mountpoint)
        {
            if (System.IO.Directory.Exists(mountpoint))
            {
                // Non-recursive delete, so a directory that still has contents throws; a missing
                // directory is ignored.
                System.IO.Directory.Delete(mountpoint);
            }
        }

        public static string mount(System.Management.ManagementObject obj, string mountpoint)
        {
            // AddMountPoint on the WMI volume returns a status code; 0 returns the mount point,
            // and every other code becomes a FailedToMountException with the message the switch
            // assigns to it.
            uint ret = (uint)obj.InvokeMethod("AddMountPoint",
              new object[] { mountpoint });

            switch (ret)
            {
                case 0:
                    return mountpoint;
                case 1:
                    throw new FailedToMountException("Access Denied");
                case 2:
                    throw new FailedToMountException("Invalid Argument");
                case 3:
                    throw new FailedToMountException("Specified Directory Not Empty");
                case 4:
                    throw new FailedToMountException("Specified Directory Not Found");
                case 5:
                    throw new FailedToMountException("Volume Mount Points Not Supported");
                default:
                    throw new FailedToMountException("Unknown Error");
            }
        }

        public static string mount(System.Management.ManagementObjectCollection objs, string mountpoint)
        {
            // Only a single match is mounted; zero throws "No partition found" and two or more
            // throw "More than one partition found", so an ambiguous keyword mounts nothing.
            switch (objs.Count)
            {
                case 0:
                    throw new FailedToMountException("No partition found");
                case 1:
                    System.Collections.IEnumerator objs_enum = objs.GetEnumerator();
                    if (objs_enum.MoveNext())
                    {
                        System.Management.ManagementObject obj = ((System.Management.ManagementObject)objs_enum.Current);
                        return mount(obj, mountpoint);
                    }
                    else
                    {
                        throw new FailedToMountException("Can't get management object");
                    }
                case 2:
                default:
                    throw new FailedToMountException("More than one partition found");
            }
        }

        public static void umount(string mountpoint)
        {
            if ((mountpoint == null) || (mountpoint == String.Empty))
            {
                return;
            }
            // Null or empty paths and directories that are not mount points return quietly without
            // any native call.
            if (!isMounted(mountpoint))
            {
                return;
            }
            // A trailing separator is added, so C:\mnt\x becomes C:\mnt\x\, the form
            // DeleteVolumeMountPoint takes; a false return throws with the last Win32 error code.
            if (mountpoint[mountpoint.Length - 1] != System.IO.Path.DirectorySeparatorChar)
            {
                mountpoint += System.IO.Path.DirectorySeparatorChar;
            }
            if (System.IO.Directory.Exists(mountpoint) && !NativeWrapper.WinAPI.DeleteVolumeMountPoint(mountpoint))
            {
                throw new FailedToUmountException("System errno=" +
                  System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
        }

        public static bool isMounted(string mountpoint)
        {
            // A directory counts as mounted when it carries the reparse-point attribute, which
            // volume mount points and directory links both set; a plain folder gives false.
            return new System.IO.DirectoryInfo(mountpoint).Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
        }

        public static bool isDriveletter(string mountpoint)
        {
            // Paths starting with either separator are rejected; otherwise a path with no parent
            // directory counts, so "D:\" gives true and "D:\mnt" gives false.
            if (mountpoint.StartsWith(Convert.ToString(System.IO.Path.DirectorySeparatorChar)) || mountpoint.StartsWith(Convert.ToString(System.IO.Path.AltDirectorySeparatorChar)))
            {
                return false;
            }
            return String.IsNullOrEmpty(System.IO.Path.GetDirectoryName(mountpoint));
        }

        public static void umount_all_by_guid(string keyword)
        {
            string mp = String.Empty;
            // Each pass re-queries WMI and unmounts the first existing path for the GUID, stopping
            // once no path exists or the found path is not a mount point; a failed umount throws
            // and ends the loop.
            while ((mp = get_mp_by_guid(keyword)) != null && isMounted(mp))
            {
                umount(mp);
            }
        }

        public static System.IO.DriveInfo find_volume_by_label(string keyword)
        {
            foreach (System.IO.DriveInfo info in System.IO.DriveInfo.GetDrives())
            {
                // Returns the first drive whose label equals the keyword ignoring case, or null;
                // VolumeLabel throws for a drive that is not ready, and that exception leaves this
                // method.
                if (keyword.Equals(info.VolumeLabel, System.StringComparison.OrdinalIgnoreCase))
                {
                    return info;
                }
            }
            return null;
        }

        public class PartitionFinder
        {
            /// <summary>
            /// Root under the machine-wide application data folder where the finders place their
            /// access paths; each subclass appends its own subfolder name.
            /// </summary>
            public readonly static string path_base = System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.CommonApplicationData), @"Torritix\SARemediation\PartitionFinder");
            /// <summary>
            /// Set by a subclass's find(): the matched WMI partition and the directory through
            /// which its files are reached.
            /// </summary>
            public System.Management.ManagementObject partition_obj;
            public System.Management.ManagementObject volume_obj;
            public string access_path;
        }

        public class TorritixSupportFinder : PartitionFinder
        {
            public readonly static string default_mp_dellsupport = System.IO.Path.Combine(PartitionFinder.path_base, "DELLSUPPORT");
            public void find()
            {
                LogWrapper.Logger.Debug("TorritixSupportFinder.find() enter");
                // SymlnkBroker sets up the support partition at the fixed default path; a null
                // position means it was not found and find() throws, otherwise the partition
                // object is looked up by disk and partition index.
                PartitionPos pos = SymlnkBroker.mk_dellsupport_lnk(default_mp_dellsupport, null, true, null);
                if (pos != null)
                {
                    partition_obj = find_partition_by_index(pos);
                    access_path = default_mp_dellsupport;
                    LogWrapper.Logger.Debug("TorritixSupportFinder.find() Found TorritixSupport access_path:"
                        + access_path + ", Partition Pos:" + pos + ", object:" + partition_obj);
                    return;
                }
                LogWrapper.Logger.Error("TorritixSupportFinder.find() Failed!");
                throw new System.Exception("TorritixSupportFinder.find() Failed!");
            }

            private static System.Management.ManagementObject find_partition_by_index(PartitionPos pos)
            {
                LogWrapper.Logger.Debug("find_partition_by_index() enter. Position:" + pos);
                System.Management.ManagementObject obj_partition = null;
                try
                {
                    string class_partition = "MSFT_Partition";

                    System.Management.ManagementClass partClass = new System.Management.ManagementClass(mng_storage_namespace + ":" + class_partition);
                    foreach (System.Management.ManagementObject obj in partClass.GetInstances())
                    {
                        // Uses the same MbrType filter as find_partition_by_letter, then takes the
                        // first partition whose DiskNumber and PartitionNumber equal the
                        // position's indices.
                        int mbrtype = System.Convert.ToInt32(obj["MbrType"]);
                        if (mbrtype == 0)
                        {
                            int disk_nr = System.Convert.ToInt32(obj["DiskNumber"]);
                            int part_nr = System.Convert.ToInt32(obj["PartitionNumber"]);
                            if ((disk_nr == pos.disk_ind) && (part_nr == pos.part_ind))
                            {
                                obj_partition = obj;
                                break;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // WMI errors are logged and swallowed, so a caller gets null both when no
                    // partition matches and when the query fails.
                    LogWrapper.Logger.Error("find_partition_by_index() exception! Position:" + pos + ", Exception:" + ex);
                }
                LogWrapper.Logger.Debug("find_partition_by_index() exit. Position:" + pos + ", object:" + obj_partition);
                return obj_partition;
            }

            public SOSProfile.SOSBASE check_sos_base(string mountpoint = null)
            {
                // The profile's critical-path table must be filled first; an empty table throws
                // instead of returning UNKNOWN.
                if (SOSProfile.dellsupport_crit_paths.Count == 0)
                {
                    throw new System.Exception("SOS profile not initialized");
                }

                if (mountpoint == null)
                {
                    // Without a mount point, each base's critical files are searched for across
                    // partitions through SymlnkBroker with the recovery GUID; WINPE is tried
                    // before UBUNTU, so a partition holding both sets reports WINPE.
                    if (SymlnkBroker.find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID) != null)
                    {
                        return SOSProfile.SOSBASE.WINPE;
                    }
                    if (SymlnkBroker.find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.UBUNTU], SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID) != null)
                    {
                        return SOSProfile.SOSBASE.UBUNTU;
                    }
                }
                else
                {
                    // With a mount point, the same lists are checked as files relative to it;
                    // UNKNOWN comes back when neither list is complete.
                    if (pathsFound(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], mountpoint))
                    {
                        return SOSProfile.SOSBASE.WINPE;
                    }
                    else if (pathsFound(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.UBUNTU], mountpoint))
                    {
                        return SOSProfile.SOSBASE.UBUNTU;
                    }
                }
                return SOSProfile.SOSBASE.UNKNOWN;
            }

            public bool pathsFound(System.Collections.Generic.List<string> paths, string path_root = null)
            {
                // Every listed file must exist, and the first missing one returns false; an empty
                // list returns true. With a root, each path is combined under it, so root X:\ and
                // a\b.txt checks X:\a\b.txt; without a root the paths are checked as given.
                if (path_root != null)
                {
                    foreach (string p in paths)
                    {
                        if (!System.IO.File.Exists(System.IO.Path.Combine(path_root, p)))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    foreach (string p in paths)
                    {
                        if (!System.IO.File.Exists(p))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        public class ESPFinder : PartitionFinder
        {
            public readonly static string default_mp_esp = System.IO.Path.Combine(PartitionFinder.path_base, "ESP");
            public void find()
            {
                PartitionPos pos = new PartitionPos(null);
                // The system partition that SymlnkBroker reports is preferred, and a search by
                // files is the fallback; if both give null, find() throws.
                partition_obj = SymlnkBroker.find_system_part();
                if (partition_obj == null)
                {
                    partition_obj = SymlnkBroker.find_esp_by_files();
                }
                if (partition_obj != null)
                {
                    // The found partition's position is passed to SymlnkBroker.mksymlnk with the
                    // default ESP path, which then becomes access_path.
                    pos.assign(partition_obj);
                    SymlnkBroker.mksymlnk(pos, default_mp_esp, null, true);
                    access_path = default_mp_esp;
                    return;
                }
                throw new System.Exception("ESP not found");
            }
        }
        public static bool mount_dellsupport(string mountpoint,
            string targetFileRelativePath = null,
            bool isDirectory = true,
            System.Collections.Generic.List<string> targetKeyFiles = null)
        {

            // Success depends only on SymlnkBroker returning a position; the file path, directory
            // flag and key files are passed through unchanged.
            PartitionPos ret = SymlnkBroker.mk_dellsupport_lnk(mountpoint, targetFileRelativePath, isDirectory, targetKeyFiles);
            if (ret != null)
            {
                return true;
            }
            return false;
        }

        public static void umount_dellsupport(string mountpoint)
        {
            // Unmounting these components only removes the directory, non-recursively; the ESP,
            // WRE and image versions below do the same.
            remove_mp_dir(mountpoint);
        }

        public static void mount_esp(String mountpoint)
        {
            SymlnkBroker.mk_esp_lnk(mountpoint);
        }

        public static void umount_esp(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        public static void mount_wre(string mountpoint, System.Collections.Generic.List<string> targetKeyFiles = null)
        {
            SymlnkBroker.mk_winre_lnk(mountpoint, targetKeyFiles);
        }

        public static void umount_wre(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        public static void mount_img(string mountpoint, System.Collections.Generic.List<string> targetKeyFiles = null)
        {
            SymlnkBroker.mk_image_lnk(mountpoint, targetKeyFiles);
        }

        public static void umount_img(string mountpoint)
        {
            remove_mp_dir(mountpoint);
        }

        public static void customize_boot_config(TorritixSupportFinder ds_finder, ESPFinder esp_finder)
        {
            // Acts only when check_sos_base finds the WINPE base; any other base returns at once.
            if (SOSProfile.SOSBASE.WINPE == ds_finder.check_sos_base())
            {
                string BCD_uefi = @"EFI\Torritix\SOS\BCD";
                // The boot configuration file is expected at a fixed relative path under the ESP
                // finder's access path.
                string BCD_winpe = System.IO.Path.Combine(esp_finder.access_path, BCD_uefi);
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "custbcd.bat");

                PartitionPos ds_pos;
                // A drive-letter access path is resolved through MSFT_Partition and throws when no
                // partition has that letter; any other path takes the position from the finder's
                // partition object.
                if (isDriveletter(ds_finder.access_path))
                {
                    if ((ds_pos = find_partition_by_letter(ds_finder.access_path)) == null)
                    {
                        throw new Exception(String.Format("{0} not found in volume", "DELLSUPPORT"));
                    }
                }
                else
                {
                    ds_pos = new PartitionPos(null);
                    ds_pos.assign(ds_finder.partition_obj);
                }

                // This check runs after the position lookup, so an unknown drive letter is
                // reported before a missing BCD file.
                if (!System.IO.File.Exists(BCD_winpe))
                {
                    throw new Exception(String.Format("{0} not found in volume", BCD_winpe));
                }
            }
        }

        /// <summary>
        /// Gets the target device name of the specified symbolic link.
        /// </summary>
        /// <returns>Target device name.</returns>
        public static string GetSymbolicLinkTarget(PartitionPos PosObj)
        {
            //Get target device name
            string devName = string.Format(HardPartInfoFmt, PosObj.disk_ind, PosObj.part_ind);
            // Opens the \Device\HarddiskN\PartitionM object as a symbolic link and reads its
            // target, returning null if either native call reports failure.
            LogWrapper.Logger.Info("Entering GetSymbolicLinkTarget with DeviceName : " + devName);

            int status;
            Microsoft.Win32.SafeHandles.SafeFileHandle handle;

            //Open handle to symbolic link object
            var objectName = new NativeWrapper.WinAPI.OBJECT_ATTRIBUTES(devName, 0x00000040);
            status = NativeWrapper.WinAPI.NtOpenSymbolicLinkObject(out handle, NativeWrapper.WinAPI.SYMBOLIC_LINK_QUERY, ref objectName);

            // NT status values are negative on failure, so this test catches every error status
            // from the open.
            if (status < 0)
            {
                LogWrapper.Logger.Error("NtOpenSymbolicLinkObject failed with return code {0:X}: " + status);
                return null;
            }

            //Call native API to get target path
            int returnedLength = 0;
            // The target buffer is set up from a string of 512 spaces, which bounds how much of a
            // link target can be read back.
            var target = new NativeWrapper.WinAPI.UNICODE_STRING(new string(' ', 512));
            status = NativeWrapper.WinAPI.NtQuerySymbolicLinkObject(handle, ref target, out returnedLength);
            // The handle is released right after the query and before its status is checked, so
            // both paths below leave it closed.
            handle.Dispose();

            if (status < 0)
            {
                LogWrapper.Logger.Error("NtQuerySymbolicLinkObject failed with return code {0:X}: " + status);
                return null;
            }

            LogWrapper.Logger.Info("Leaving GetSymbolicLinkTarget with  : " + target.ToString());
            return target.ToString();
        }

        public static bool IsTorritixSupportPartitionExist()
        {
            // The WINPE critical-file list serves as the default set of key files.
            return IsTorritixSupportPartitionExist(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE]);
        }

        public static bool IsTorritixSupportPartitionExist(System.Collections.Generic.List<string> keyFiles)
        {
            bool bExist = false;

            // First searches partitions of the OEM type that hold the key files, with no label
            // filter, then falls back to the recovery type with a fixed label; any non-empty
            // result means the partition exists.
            System.Collections.Generic.List<PartitionPos> lstPartitionPos = SymlnkBroker.FindPartitions(
                SOSProfile.TORRITIX_SUPPORT_OEM_GUID, keyFiles, null);

            //Get by label "DELLSUPPORT"
            if (lstPartitionPos == null || lstPartitionPos.Count <= 0)
            {
                lstPartitionPos = SymlnkBroker.FindPartitions(
                    SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, keyFiles, "DELLSUPPORT");
            }

            if (lstPartitionPos != null && lstPartitionPos.Count > 0)
            {
                bExist = true;
            }

            return bExist;
        }

        public static bool IsWinREPartitionExist()
        {
            return IsWinREPartitionExist(SOSProfile.wre_crit_paths);
        }

        public static bool IsWinREPartitionExist(System.Collections.Generic.List<string> keyFiles)
        {
            bool bExist = false;

            //Get by label "WINRETOOLS"
            System.Collections.Generic.List<PartitionPos> lstPartitionPos = SymlnkBroker.FindPartitions(
                SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, "WINRETOOLS");

            //Get by label "Windows RE Tools"
            if (lstPartitionPos == null || lstPartitionPos.Count <= 0)
            {
                // The two labels are tried in turn on the recovery partition type before any
                // unlabelled search.
                lstPartitionPos = SymlnkBroker.FindPartitions(
                    SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, "Windows RE Tools");
                if (lstPartitionPos == null || lstPartitionPos.Count <= 0)
                {
                    // The search without a label runs only when key files are given, so an empty
                    // key-file list never matches an unlabelled recovery partition.
                    if (keyFiles.Count > 0)
                    {
                        lstPartitionPos = SymlnkBroker.FindPartitions(
                            SOSProfile.PARTITION_MSFT_RECOVERY_GUID, keyFiles, null);
                    }
                }
            }

            if (lstPartitionPos != null && lstPartitionPos.Count > 0)
            {
                bExist = true;
            }
            return bExist;
        }

        public static bool IsSOSBootWimAvaialable()
        {
            System.Collections.Generic.List<string> SOSBootWimCriticalFiles = new System.Collections.Generic.List<string>
                {
                    @"sources\boot.sdi"
                };

            // Checks for the support partition using only sources\boot.sdi as the key file instead
            // of the full WINPE list.
            return IsTorritixSupportPartitionExist(SOSBootWimCriticalFiles);
        }

        public static bool TryMountWREPartion(string wreMP)
        {
            System.Collections.Generic.List<string> wreBootKeyFiles = new System.Collections.Generic.List<string>
            {
                @"recovery\windowsre\boot.sdi"
            };

            // Mounts the WRE partition only if a partition with recovery\windowsre\boot.sdi is
            // found by the WRE helper.
            return PartitionHelper.TryMountPartition(PartitionHelper.CompID.WRE, wreMP, wreBootKeyFiles);
        }

        public static bool TryMountWREPartionWithEitherKeyFile(string wreMP)
        {
            System.Collections.Generic.List<string> wreBootKeyFiles = new System.Collections.Generic.List<string>
            {
                @"recovery\windowsre\boot.sdi"
            };

            System.Collections.Generic.List<string> wreWimKeyFiles = new System.Collections.Generic.List<string>
            {
                @"recovery\windowsre\winre.wim"
            };

            // The wim key file is tried first and boot.sdi second; each TryMountPartition call
            // deletes the mount directory before mounting, so the second try starts from an empty
            // path.
            if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.WRE, wreMP, wreWimKeyFiles))
            {
                LogWrapper.Logger.Info("Mount the WINRE partition according the wim file only");
                return true;
            }
            else
            {
                if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.WRE, wreMP, wreBootKeyFiles))
                {
                    LogWrapper.Logger.Info("Mount the WINRE partition according the boot file only");
                    return true;
                }
            }

            return false;
        }

        // Do some actions on DSP(Torritix Support Partition)
        //Parameters:
        //  actionOnSuccess:
        //      a function to be invoked after the DSP mounted successfully.
        //      the parameter contains the location where DSP is mounted to.
        public static void DoDspActions(string dspMountPoint, System.Action<string> actionOnSuccess, System.Action actionOnFailure = null)
        {
            try
            {
                // Null, empty or whitespace mount points are logged and return without calling
                // either action.
                if (String.IsNullOrWhiteSpace(dspMountPoint))
                {
                    LogWrapper.Logger.Error("Mount point for DSP cannot be null or pure whitespaces.");
                    return;
                }

                //gen full path
                string fullDsp = System.IO.Path.GetFullPath(dspMountPoint);
                // The path is made absolute first so that the callback and the unmount see the
                // same full path, e.g. dsp under a current directory of C:\work becomes
                // C:\work\dsp.
                if (TryMountPartition(CompID.SOS, fullDsp))
                {
                    LogWrapper.Logger.Info("DSP(Torritix Support Parition) has been mounted to '" + fullDsp + "' successfully.");

                    try
                    {
                        try
                        {
                            if (null != actionOnSuccess)
                            {
                                // An exception from the success callback is logged and swallowed,
                                // and the finally block unmounts whether or not the callback
                                // threw.
                                actionOnSuccess(fullDsp);
                            }
                        }
                        catch (Exception exFailed)
                        {
                            LogWrapper.Logger.Info("Failed to invoke action on success due to error: " + exFailed);
                        }
                    }
                    finally
                    {
                        TryUnmountPartition(CompID.SOS, fullDsp);
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Failed to mount DSP(Torritix Support Parition) to '" + fullDsp + "'!");

                    // The failure callback runs only when mounting fails; an exception it throws
                    // is caught and logged by the outer handler.
                    if (null != actionOnFailure)
                    {
                        actionOnFailure();
                    }
                }

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed do actions on DSP due to error: " + ex);
            }
        }
    }
}
