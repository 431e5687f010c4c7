/*
 * Locates disk partitions through the WMI storage and CIMV2 providers and exposes them by creating
 * directory or file symbolic links to \\?\GLOBALROOT\Device\HarddiskN\partitionM paths. Partitions
 * are picked by GPT type, volume label and the presence of key files, which are probed through
 * that same GLOBALROOT form. When one query finds nothing, the search falls back to another. The
 * mk_*_lnk methods run such a search, take the first PartitionPos found and pass it to mksymlnk,
 * which builds the target path and creates the link, throwing when the link cannot be made. The
 * BCD lookup links the system partition to a fixed folder, reads a boot entry's SDI device path
 * from the store there, and maps that volume device back to disk and partition numbers before
 * removing the link again.
 */
using System;
using NativeWrapper;
using DorviNor;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using Microsoft.WMI.Storage;
using System.IO;
using System.Collections.Generic;

using LogWrapper;

namespace utilities
{
    /// <summary>
    /// Stateless static helpers. The only shared data is the constant fields and the regex, so
    /// calls from different places do not affect each other except through the mount-point folder
    /// on disk.
    /// </summary>
    public class SymlnkBroker
    {
        /// <summary>
        /// Matches a literal \Device, optional digits, \HarddiskVolume and optional digits. Because
        /// both groups use \d*, each group succeeds even when it captures nothing. For
        /// "\Device\HarddiskVolume5" the first group is empty and the second is "5".
        /// </summary>
        private const string           regExp_devpath_str = "\\\\Device(\\d*)\\\\HarddiskVolume(\\d*)";
        private const int                   expected_group_cnt = 3; // expected matched group count
        private const int                   res_index_disk = 1;     // should be matched to "(\\d*)"
        private const int                   res_index_part = 2;     // should be matched to "(\\d*)"
        /// <summary>
        /// Value left in both out parameters of resolveDiskPartIndex when no partition is resolved.
        /// </summary>
        private const int                   invalid_index = -1;
        const string disk_part_path_fmt = @"\\?\GLOBALROOT\Device\Harddisk{0}\partition{1}\{2}"; // 0 disk_id  1  part_id  2 rel_path
        /// <summary>
        /// Folder under the data folder where the system partition is linked temporarily. It is
        /// deleted before and after use, so a leftover link from an earlier run does not block a
        /// new one.
        /// </summary>
        private static readonly string _bcd_check_esp_mp = System.IO.Path.Combine(MainOSContents.ExcaliburDataFolder, "bcd_check_esp_mp");
        /// <summary>
        /// Location of the BCD store file as seen through the temporary link. It is only readable
        /// while the link created by mk_esp_lnk exists.
        /// </summary>
        private static readonly string _bcd_check_bcd_path = System.IO.Path.Combine(_bcd_check_esp_mp,"EFI\\Torritix\\SOS\\BCD");

        /// <summary>
        /// Built once from the constant pattern and reused by every call to resolveDiskPartIndex.
        /// </summary>
        private static readonly Regex devPath_Regex = new Regex(regExp_devpath_str);

        //The function to find the partition by its partition type GUID
        public static ManagementObject find_part_by_type(Guid ty)
        {
            // Scans all MSFT_Partition instances and returns the first whose GptType parses to the
            // given GUID, or null if none matches. Exceptions from the WMI query or the Guid parse
            // are not caught here and reach the caller.
            Logger.Debug("find_part_by_type() Guid:" + ty);
            ManagementObject ret = null; ;
            string mgmt_scope_str = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
            string mgmt_class_str = "MSFT_Partition";
            ManagementClass mgmt_p_class = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);
            foreach (ManagementObject part in mgmt_p_class.GetInstances())
            {
                // Convert.ToInt32 turns a null MbrType into 0, so partitions without an MBR type
                // are kept, and any non-zero MBR type is skipped.
                if (Convert.ToInt32(part["MbrType"]) != 0)   // check if RAW mode
                {
                    continue; // not GPT model
                }

                // The string is parsed into a Guid so the comparison does not depend on braces or
                // letter case in the WMI value.
                Guid gType = new Guid(part["GptType"].ToString());
                Logger.Debug("find_part_by_type() compare:" + part["GptType"].ToString() + ". Equal:" + ty.Equals(gType).ToString() + ", ==:" + (ty == gType).ToString());
                if(ty == gType)
                {
                    ret = part;
                    // The first match wins; later partitions with the same type are never looked
                    // at.
                    break;
                }
            }

            Logger.Debug("find_part_by_type() exit found:" + ret);

            return ret;
        }

        //The function to find the torritix support partition
        public static PartitionPos find_dellsupport_bcd()
        {
            // Null is returned on every failure path. Callers learn only whether a PartitionPos
            // came back, while the reasons go to the log.
            PartitionPos ret = null;
            string sdi_dev_path;
            int disk_ind=0,part_ind=0;
            // Set only after the link step returns, so the cleanup at the end runs only when a
            // link may have been made.
            bool isMounted = false;
            Logger.Debug("find_dellsupport_bcd enter \nbcd_check_esp_mp:" + _bcd_check_esp_mp + "\nbcd_check_bcd_path:" + _bcd_check_bcd_path);

            try
            {
                // The last-error values are sampled between steps only so they can be written to
                // the debug log; nothing branches on them.
                int err0 = Marshal.GetLastWin32Error();
                if (Directory.Exists(_bcd_check_esp_mp))
                {
                    Logger.Debug("find_dellsupport_bcd esp mp had already existed! " + _bcd_check_esp_mp);
                    // A non-recursive delete removes a leftover mount point so the new link can be
                    // created at the same path. If the folder holds files this throws, and the
                    // catch below ends the lookup with null.
                    Directory.Delete(_bcd_check_esp_mp);
                }
                int err1 = Marshal.GetLastWin32Error();
                // If no system partition is found, mk_esp_lnk returns without creating anything.
                // The store open below then fails and is caught, and the cleanup delete also fails
                // and is only logged.
                mk_esp_lnk(_bcd_check_esp_mp);
                int err2 = Marshal.GetLastWin32Error();

                isMounted = true;
                Logger.Debug("find_dellsupport_bcd mounted esp. ");

                int err3 = Marshal.GetLastWin32Error();
                // Opens the BCD store file through the link just made, so the link has to be in
                // place before this line.
                WmiBcdstore bcdStore = new WmiBcdstore(_bcd_check_bcd_path);
                int err4 = Marshal.GetLastWin32Error();
                // Opens one fixed boot entry by its identifier. A null result ends the lookup with
                // only an error log.
                ManagementObject bootObj = bcdStore.OpenObject("{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}");
                int err5 = Marshal.GetLastWin32Error();
                Logger.Debug("find_dellsupport_bcd called OpenObject return:" + bootObj + ", err0:" + err0 + ", err1:" + err1 + ", err2:" + err2 + ", err3:" + err3 + ", err4:" + err4 + ", err5:" + err5);
                if (bootObj == null)
                {
                    Logger.Error("find_dellsupport_bcd called OpenObject failed!");
                }
                else
                {
                    // Reads the SDI device element of that entry. Its Device object carries the
                    // kernel path of the volume that holds the SDI file.
                    ManagementBaseObject sdiElement = bcdStore.GetElement(bootObj, WmiBcdstore.BuiltinElementType.BcdDeviceInteger_SdiDevice);
                    Logger.Debug("find_dellsupport_bcd called GetElement return:" + sdiElement);
                    if (sdiElement == null)
                    {
                        Logger.Error("find_dellsupport_bcd called GetElement failed!");
                    }
                    else
                    {
                        ManagementBaseObject dev_obj = (ManagementBaseObject)sdiElement.Properties["Device"].Value;
                        Logger.Debug("find_dellsupport_bcd called Properties Device return:" + dev_obj);
                        if (dev_obj == null)
                        {
                            Logger.Error("find_dellsupport_bcd Properties Device failed!");
                        }
                        else
                        {
                            // The path is a volume device path of the form
                            // \Device\HarddiskVolumeN. It is handed to resolveDiskPartIndex to be
                            // turned into disk and partition numbers.
                            sdi_dev_path = dev_obj.Properties["Path"].Value.ToString();
                            Logger.Debug("Found the path of SDI device of Excalibur : [" + sdi_dev_path + "]");
                            if (resolveDiskPartIndex(sdi_dev_path, out disk_ind, out part_ind))
                            {
                                ret = new PartitionPos();
                                ret.disk_ind = disk_ind;
                                ret.part_ind = part_ind;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("find_dellsupport_bcd Exception:" + ex);
            }

            // The link is removed whether the lookup succeeded or threw, so the mount folder does
            // not outlive the call.
            if (isMounted)
            {
                try
                {
                    Directory.Delete(_bcd_check_esp_mp);
                }
                catch (Exception ex)
                {
                    Logger.Error("find_dellsupport_bcd Delete esp mp Exception:" + ex);
                }
            }

            Logger.Debug("find_dellsupport_bcd exit pos:" + ret);

            return ret;
        }

        /// <summary>
        /// Finds the partition whose \Device\HarddiskN\PartitionM symbolic link resolves to the
        /// volume named in devPath. It returns true and sets both indices when found, and otherwise
        /// leaves both at -1. For example, "\Device\HarddiskVolume5" is compared against the link
        /// target of every MSFT_Partition. If disk 0 partition 3 resolves to it, the result is true
        /// with 0 and 3.
        /// </summary>
        private static bool resolveDiskPartIndex(string devPath, out int diskInd, out int partInd)
        {
            bool ret = false;
            diskInd = partInd = invalid_index;

            // The pattern is not anchored, so m.Value is only the matched part of devPath, and
            // that part is what gets compared below.
            Match m = devPath_Regex.Match(devPath);
            // group_0 contants the full matched string.
            if (expected_group_cnt != m.Groups.Count)
            {
                Logger.Fatal("resolveDiskPartIndex() Regex parse error! Matched count is " + m.Groups.Count + " instead of " + expected_group_cnt);
            }
            else
            {
                Group disk_grp = m.Groups[res_index_disk];
                Group part_grp = m.Groups[res_index_part];
                Logger.Debug("resolveDiskPartIndex() Regex parse result diskGrp(" + disk_grp.Success.ToString() + ", " + disk_grp.Value + ") partGrp(" + part_grp.Success.ToString() + ", " + part_grp.Value + ")");

                // The number of '\\Device\\HarddiskVolume5' counts the volumes of all disks, it is no partition number:
                // the partition is the one whose '\\Device\\HarddiskN\\PartitionM' link points at that volume device.
                if (disk_grp.Success && part_grp.Success)
                {
                    // Each partition is a separate WMI object. GetSymbolicLinkTarget is asked for
                    // every one until a target equals the match, ignoring case.
                    ManagementClass mgmt_p_class = new ManagementClass("\\\\.\\ROOT\\Microsoft\\Windows\\Storage:MSFT_Partition");
                    foreach (ManagementObject part in mgmt_p_class.GetInstances())
                    {
                        PartitionPos pos = new PartitionPos(part);
                        if (m.Value.Equals(PartitionHelper.GetSymbolicLinkTarget(pos), StringComparison.OrdinalIgnoreCase))
                        {
                            diskInd = pos.disk_ind;
                            partInd = pos.part_ind;
                            ret = true;
                            // Stops at the first partition whose link target matches; no further
                            // partitions are checked.
                            break;
                        }
                    }
                }
                else
                {
                    Logger.Fatal("resolveDiskPartIndex() Regex error! diskGrp(" + disk_grp.Success.ToString() + ", " + disk_grp.Value + ") partGrp(" + part_grp.Success.ToString() + ", " + part_grp.Value + ")");
                }
            }

            Logger.Debug("resolveDiskPartIndex() exit result:" + ret.ToString() + ", diskInd:" + diskInd + ", partInd:" + partInd);

            return ret;
        }

        //The function lookup for the system partition.
        public static ManagementObject find_system_part()
        {
            // Returns the first partition reported with IsSystem set, skipping those with a
            // non-zero MbrType. Any exception during enumeration is logged and turned into null.
            string mgmt_scope_str = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
            string mgmt_class_str = "MSFT_Partition";
            ManagementClass mgmt_p_class = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);



            try
            {
                foreach (ManagementObject part in mgmt_p_class.GetInstances())
                {
                    if (Convert.ToInt32(part["MbrType"]) != 0) // check if RAW mode
                    {
                        continue; // not GPT model
                    }
                    if (Convert.ToBoolean(part["IsSystem"]))
                    {
                        return part;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurs in find_system_part with Message: " + ex.Message); 
            }

            return null;
        }
        //The function lookup for the system partition.
        public static ManagementObject find_system_part_win32()
        {
            // Uses the older Win32_DiskPartition class and returns the first instance flagged
            // Bootable, or null. Exceptions are not caught here.
            string mgmt_scope_str = "\\\\.\\ROOT\\cimv2";
            string mgmt_class_str = "Win32_DiskPartition";
            ManagementClass mgmt_p_class = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);

            foreach (ManagementObject part in mgmt_p_class.GetInstances())
            {
                if (Convert.ToBoolean(part["Bootable"]))
                {
                    return part;
                }
            }

            return null;
        }

        //The function give us the file lists in a directory
        public static List<string> get_file_list(string dirPath, bool isDir = false, string format = "*.*")
        {
            // Builds a FindFirstFile pattern so that exactly one backslash separates the folder
            // and the mask. For example, "C:\data" and "C:\data\" both give "C:\data\*.*".
            string searchFileName = null;

            if (!(dirPath.EndsWith(@"\")))
            {
                searchFileName = dirPath + @"\" + format;
            }
            else
            {
                searchFileName = dirPath + format;
            }

            WinAPI.WIN32_FIND_DATA wfd_lpfindfiledata = new WinAPI.WIN32_FIND_DATA();

            IntPtr hSearch = WinAPI.FindFirstFile(searchFileName, ref wfd_lpfindfiledata);

            // Returns null, not an empty list, when the search cannot start, for example when the
            // folder does not exist. Callers must tell null apart from an empty folder.
            if (WinAPI.INVALID_HANDLE_VALUE == hSearch)
            {
                return null;
            }

            List<string> filelist = new List<string>();

            do
            {
                byte[] wb = null;

                string thisFileName = string.Empty;

                // Keeps only directories when isDir is true and only non-directories when it is
                // false. The bitwise & evaluates both sides, which has no effect on the result.
                if ((wfd_lpfindfiledata.dwFileAttributes.HasFlag(System.IO.FileAttributes.Directory) & (isDir)) || (!wfd_lpfindfiledata.dwFileAttributes.HasFlag(System.IO.FileAttributes.Directory) & (!isDir)))
                {             
                    wb = Encoding.Unicode.GetBytes(wfd_lpfindfiledata.cFileName);
                    thisFileName = Encoding.Default.GetString(wb);

                    // Names beginning with a dot are dropped, which removes the "." and ".."
                    // entries and any other dot-named entry. Trailing NUL characters left from the
                    // fixed-size name buffer are trimmed before adding.
                    if (!string.IsNullOrEmpty(thisFileName) && !(thisFileName.StartsWith(".")))
                    {
                        filelist.Add(thisFileName.TrimEnd('\0'));
                    }
                }

            } while (WinAPI.FindNextFile(hSearch, ref wfd_lpfindfiledata));

            // The search handle is closed only after the loop ends. The early return above happens
            // before any valid handle exists.
            WinAPI.FindClose(hSearch);

            return filelist;

        }

        ///判断某文件/目录是否存在。
        public static bool isTargetExist(string target)
        {
            // Null or empty input is reported as missing without touching the file system.
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }

            WinAPI.WIN32_FIND_DATA wfd_lpfindfiledata = new WinAPI.WIN32_FIND_DATA();

            // Existence is judged by whether FindFirstFile returns a valid handle. A path
            // containing wildcards therefore counts as present when any entry matches it.
            IntPtr hSearch = WinAPI.FindFirstFile(target, ref wfd_lpfindfiledata);
            bool ret = true;

            if (WinAPI.INVALID_HANDLE_VALUE == hSearch)
            {
                ret = false;
            }

            WinAPI.FindClose(hSearch);

            return ret;
        }

        //The function to find the objects by check files of each partition.
        //If any one file is not exsiting then the [ManagementObject] of this partition will be treated as an mismatched object.
        public static ManagementObject find_comp_by_files(List<string> paths, Guid gptType)
        {
            // Turns the GUID into the braced form used by the GptType property. An empty GUID
            // gives null, which switches the type check off below.
            string str_gpt_t = getGuidStr(gptType);

            Logger.Debug("find_comp_by_files() enter gptType:" + str_gpt_t);

            string mgmt_scope_str = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
            string mgmt_class_str = "MSFT_Partition";
            ManagementObject found = null;
            bool ok;
            string now_gpttype;

            ManagementClass mgmt_p_class = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);
            try
            {
                // Tries every MSFT_Partition in enumeration order. Each path is probed as
                // \\?\GLOBALROOT\Device\HarddiskD\partitionP\path, and the first missing file
                // rejects the partition.
                foreach (ManagementObject part in mgmt_p_class.GetInstances())
                {
                    ok = true;
                    foreach (string p in paths)
                    {
                        if (!isTargetExist(string.Format(disk_part_path_fmt, Convert.ToInt32(part["DiskNumber"]), Convert.ToInt32(part["PartitionNumber"]), p)))
                        {
                            ok = false;
                            break;
                        }
                    }

                    // With an empty paths list every partition passes this test. A null list
                    // throws inside the try, and the method then returns null.
                    if (ok) // if all files found
                    {
                        if (string.IsNullOrWhiteSpace(str_gpt_t)) // check GPTType only if provided
                        {
                            found = part;
                            Logger.Debug("find_comp_by_files() matched by files only");
                            break;
                        }

                        // A partition that has all the files but the wrong type is logged and
                        // passed over, and the search continues with the next partition.
                        now_gpttype = (string)part["GptType"];

                        if (str_gpt_t.Equals(now_gpttype, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            found = part;
                            Logger.Debug("find_comp_by_files() matched by both files and GptType GptType:" + str_gpt_t);
                            break;
                        }
                        else
                        {
                            Logger.Debug("find_comp_by_files() matched by files but GptType not matched. Value:" + now_gpttype + ", Expect:" + str_gpt_t);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while enumerating or probing gives null, even if a match had already
                // been recorded.
                Logger.Error("Exception occurs in find_comp_by_files with Message: " + ex.Message);
                found = null;
            }

            return found;
        }

        /// <summary>
        /// Wraps the default hyphenated string in braces, giving a lowercase string such as
        /// "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}". Guid.Empty gives null, which callers read as
        /// "do not filter by type".
        /// </summary>
        public static string getGuidStr(Guid guid)
        {
            if (!Guid.Empty.Equals(guid))
            {
                return "{" + guid.ToString() + "}";
            }

            return null;
        }

        ///寻找ESP分区的目标信息集合。
        public static ManagementObject find_esp_by_files()
        {
            // Looks for the system partition by its key files and the system partition GPT type.
            // This is the fallback when no partition reports IsSystem.
            return find_comp_by_files(SOSProfile.esp_crit_paths, SOSProfile.PARTITION_SYSTEM_GUID);
        }

        ///寻找Image分区的目标信息集合。
        public static ManagementObject find_img_by_files()
        {
            // The critical paths are tried first. The alternative list is searched only when they
            // find nothing, and both searches require the same GPT type.
            ManagementObject img = find_comp_by_files(SOSProfile.img_crit_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);

            if(img != null)
            {
                return img;
            }

            return find_comp_by_files(SOSProfile.img_altr_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
        }

        ///寻找Cloud分区的目标信息集合。
        public static ManagementObject find_cld_by_files()
        {
            return find_comp_by_files(SOSProfile.cld_crit_paths, SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
        }

        ///寻找Dell Support分区的目标信息集合。
        public static ManagementObject find_dellsupport_by_files()
        {
            // Uses the key-file list stored under the WINPE entry of the profile together with the
            // recovery GPT type.
            return find_comp_by_files(SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID);
        }

        ///寻找WinRE分区的目标信息集合。
        public static ManagementObject find_wre_by_files()
        {
            // Requires the key files of the Windows recovery environment and the Microsoft
            // recovery GPT type.
            return find_comp_by_files(SOSProfile.wre_crit_paths, SOSProfile.PARTITION_MSFT_RECOVERY_GUID);
        }

        ///给分区创建符号链接。<para>GlobalRoot地址无指定，access_path为绝对路径如Z:\</para>
        public static void mksymlnk(string globalroot_path, string access_path, WinAPI.SymLnkType ty)
        {
            ///////////////////////////////////////////////////////////////////////////////
            //
            //  When the parent of the mountpoint doesn't exist, the CreateSymbolicLink will failed.
            //  so we must check whether the parent exists, and if not, create one.
            //
            ///////////////////////////////////////////////////////////////////////////////           
            if (!Directory.Exists(access_path))
            {
                // Trimming one trailing separator lets GetParent return the real parent. For
                // example, "C:\mnt\esp\" becomes "C:\mnt\esp", whose parent "C:\mnt" is created if
                // it is missing. Nothing is trimmed when access_path already exists.
                if (access_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    access_path = access_path.TrimEnd(Path.DirectorySeparatorChar);
                }

                // GetParent returns null for a root such as "Z:", and then no folder is created.
                var parentResult = Directory.GetParent(access_path);
                if (parentResult != null)
                {
                    string parPath = parentResult.FullName;
                    if (!Directory.Exists(parPath))
                    {
                        Directory.CreateDirectory(parPath);
                    }
                }
            }

            // CreateSymbolicLink fails when access_path already exists, so callers that reuse a
            // mount point remove it first. The error code is read right after the failure and put
            // into the exception text.
            if (!WinAPI.CreateSymbolicLink(access_path, globalroot_path, ty))
            {
                throw new FailedToMountException(@"CreateSymbolicLink " + globalroot_path + " @ " + access_path + " fail, errno=" + WinAPI.GetLastError());
            }
        }


        public static void mksymlnk(PartitionPos pos, string access_path, string targetFileRelativePath = null, bool isDirectory = true)
        {
            // A null position or an empty access path returns without creating a link and without
            // any error.
            if ((null == pos) || string.IsNullOrEmpty(access_path))
            {
                return;
            }
            // A null relative path formats as an empty string, so the target ends in
            // "\partitionM\" and the link points at the partition root. For example, disk 1
            // partition 4 gives "\\?\GLOBALROOT\Device\Harddisk1\partition4\".
            string sym_link_path = string.Format(disk_part_path_fmt, pos.disk_ind, pos.part_ind, targetFileRelativePath);

            // The flag must match the kind of target. The directory flag is used for partition
            // roots and folders, and the file flag for a single file.
            WinAPI.SymLnkType ty = isDirectory ? WinAPI.SymLnkType.SymLinkFlagDirectory : WinAPI.SymLnkType.SymLinkFlagFile;

            mksymlnk(sym_link_path, access_path, ty);
        }

        public static void mk_esp_lnk(string mountpoint)
        {
            // The storage-provider search runs first. The Win32_DiskPartition search is used only
            // when it finds nothing.
            PartitionPos pos = GetESPParPosByMSFT();

            if (pos == null)
            {
                pos = GetESPParPosByWin32();
            }

            // When neither search finds a partition, no link is created and no exception is
            // raised, so the caller must check for the mount point itself.
            if (pos != null)
            {
                mksymlnk(pos, mountpoint, null, true);
            }
        }

        private static PartitionPos GetESPParPosByMSFT()
        {
            ManagementObject part = null;
            PartitionPos posTarget = new PartitionPos();

            // Takes the partition flagged IsSystem first. Only if there is none does it scan for
            // the system partition's key files, and it returns null when both fail.
            if ((part = find_system_part()) == null)
            {
                if ((part = find_esp_by_files()) == null)
                {
                    Logger.Error("ESP not found by GetESPParPosByMSFT");
                    return null;
                }
            }

            // The PartitionPos is created before the search, but it is filled from the WMI object
            // and returned only on success.
            posTarget.assign(part);
            return posTarget;
        }

        private static PartitionPos GetESPParPosByWin32()
        {
            PartitionPos posTarget = null;
            try
            {
                // Takes the first partition flagged Bootable. WMI errors are logged and give null.
                var partInfos = Win32_DiskPartition.GetInstances();
                foreach (var part in partInfos)
                {
                    if (part.Bootable)
                    {
                        posTarget = new PartitionPos();
                        posTarget.disk_ind = (int)part.DiskIndex;
                        // For example, a Win32_DiskPartition Index of 0 becomes partition 1 in the
                        // GLOBALROOT path.
                        posTarget.part_ind = (int)part.Index + 1; // Win32_DiskPartition partition index start from 0. We need convert to start from 1.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurs while GetESPParPosByWin32 with message: ", ex.Message);
            }

            return posTarget;
        }

        public static PartitionPos mk_dellsupport_lnk(string mountpoint, string targetFileRelativePath = null, bool isDirectory = true, List<string> targetKeyFiles = null)
        {
            Logger.Debug("mk_dellsupport_lnk() enter mountpoint: " + mountpoint + ", targetFileRelativePath: " + targetFileRelativePath + ", isDirectory: " + isDirectory + ", targetKeyFiles is null?" + (targetKeyFiles == null));
            PartitionPos pos = null;
            // Caller-supplied key files replace the default list completely; they are not merged
            // with it.
            List<string> targetFiles = (null != targetKeyFiles) ? targetKeyFiles : SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE];

            // First searches for the OEM GPT type with key files and no label. If that finds
            // nothing, it searches again with the recovery GPT type and a fixed volume label.
            List<PartitionPos> posList = FindPartitions(SOSProfile.TORRITIX_SUPPORT_OEM_GUID, targetFiles);

            if ((null == posList) || (0 >= posList.Count))
            {
                posList = FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, targetFiles, "DELLSUPPORT");
            }

            if ((null != posList) && (0 < posList.Count))
            {
                // Several matches are allowed but only logged. The first one in WMI enumeration
                // order is linked.
                if (1 < posList.Count)
                {
                    Logger.Error("mk_dellsupport_lnk() More than 1 DSP was found! Count:" + posList.Count);
                    posList.ForEach(p => Logger.Info("mk_dellsupport_lnk() Found DSP :" + p));
                }
                pos = posList[0];
                mksymlnk(pos, mountpoint, targetFileRelativePath, isDirectory);
            }
            else
            {
                Logger.Error("mk_dellsupport_lnk() can't find DSP! Threw exception!");
                // Unlike mk_esp_lnk, a missing partition here raises FailedToMountException, and
                // no link is created.
                throw new FailedToMountException(@"mk_dellsupport_lnk can't find DSP! errno=" + WinAPI.GetLastError());
            }

            Logger.Info("mk_dellsupport_lnk() exit " + pos + ", mountpoint:" + mountpoint + ", targetFileRelativePath:" + targetFileRelativePath + ", isDirectory:" + isDirectory);

            return pos;
        }

        //The function to make the winre associated with a drive.
        public static void mk_winre_lnk(string mountpoint, List<string> targetKeyFiles = null)
        {
            PartitionPos pos = null;
            // Searches the Microsoft recovery GPT type with key files in this order: first with
            // the label "WINRETOOLS", then "Windows RE Tools", then with no label at all.
            List<string> targetFiles = (null != targetKeyFiles) ? targetKeyFiles : SOSProfile.wre_crit_paths;

            List<PartitionPos> posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, targetFiles, "WINRETOOLS");

            if ((null == posList) || (0 >= posList.Count))
            {
                posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, targetFiles, "Windows RE Tools");

                if ((null == posList) || (0 >= posList.Count))
                {
                    // An empty caller list would remove the key-file filter entirely in the
                    // label-less search. In that case the default key files are used, so not every
                    // recovery partition matches.
                    if (0 < targetFiles.Count) // search without Label if keyfiles not empty.
                    {
                        posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, targetFiles);
                    }
                    else
                    {
                        Logger.Error("mk_winre_lnk() Can't find only by GUID and empty targetKeyFiles! Try default keyfiles instead.");
                        posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, SOSProfile.wre_crit_paths);
                    }
                }
            }

            if ((null != posList) && (0 < posList.Count))
            {
                if (1 < posList.Count)
                {
                    Logger.Error("mk_winre_lnk() More than 1 WinRE was found! Count:" + posList.Count);
                    posList.ForEach(p => Logger.Info("mk_winre_lnk() Found WINRE :" + p));
                }
                // The first match is linked as a directory at the partition root. When nothing is
                // found a plain Exception is thrown instead.
                pos = posList[0];
                mksymlnk(pos, mountpoint, null, true);
            }
            else
            {
                Logger.Error("mk_winre_lnk() can't find WINRE partiton!");
                throw new Exception("mk_winre_lnk() can't find WINRE partiton!");
            }

            Logger.Info("mk_winre_lnk() exit " + pos + ", mountpoint:" + mountpoint);
        }

        //The function to make the images associated with a drive.
        public static void mk_image_lnk(string mountpoint, List<string> targetKeyFiles = null)
        {
            PartitionPos pos = null;
            // A call that passes only a mount point resolves to the one-parameter overload further
            // down, because C# prefers the candidate that needs no default arguments. This method
            // runs when a key-file list, or an explicit null, is passed.
            List<string> targetFiles = (null != targetKeyFiles) ? targetKeyFiles : SOSProfile.img_crit_paths;

            Logger.Debug("mk_image_lnk() Try img_crit_paths keyfiles.");

            // Both attempts require the Microsoft recovery GPT type and the "Image" label. Only
            // the default key-file list changes, from the critical paths to the alternative paths.
            // A caller-supplied list is used unchanged in both attempts.
            List<PartitionPos> posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, targetFiles, "Image");

            if ((null == posList) || (0 >= posList.Count))
            {
                Logger.Debug("mk_image_lnk() Try img_altr_paths keyfiles instead.");
                targetFiles = (null != targetKeyFiles) ? targetKeyFiles : SOSProfile.img_altr_paths;

                posList = FindPartitions(SOSProfile.PARTITION_MSFT_RECOVERY_GUID, targetFiles, "Image");

                if ((null == posList) || (0 >= posList.Count))
                {
                    Logger.Error("mk_image_lnk() Can't find only by GUID and empty targetKeyFiles! Try default keyfiles instead.");
                }
            }

            if ((null != posList) && (0 < posList.Count))
            {
                if (1 < posList.Count)
                {
                    Logger.Error("mk_image_lnk() More than 1 Image was found! Count:" + posList.Count);
                    posList.ForEach(p => Logger.Info("mk_image_lnk() Found Image :" + p));
                }
                pos = posList[0];
                mksymlnk(pos, mountpoint, null, true);
            }
            else
            {
                Logger.Error("mk_image_lnk() can't find IMAGE partiton!");
                throw new Exception("mk_image_lnk() can't find IMAGE partiton!");
            }

            Logger.Info("mk_image_lnk() exit " + pos + ", mountpoint:" + mountpoint);
        }

        /// <summary>
        /// Returns every partition that passes all requested filters, in WMI enumeration order, as
        /// an empty list rather than null when none match. Each filter is active only when its
        /// argument is given: the GPT type when not Guid.Empty, the key files when non-empty, the
        /// label when not blank.
        /// </summary>
        public static List<PartitionPos> FindPartitions(Guid targetGptType, List<string> keyfiles = null, string targetLabel = null)
        {
            string str_gpt_t = getGuidStr(targetGptType);

            Logger.Debug("FindPartObjects() enter gptType:" + str_gpt_t + ", targetLabel:" + targetLabel + ", keyfiles:" + InnerUtils.List2Str(keyfiles));

            List<PartitionPos> posList = new List<PartitionPos>();
            ManagementObject partObj;
            ManagementObject volObj;
            string mgmt_scope_str = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
            string mgmt_class_str = "MSFT_PartitionToVolume";
            string curGptTypeStr;
            string volLabel;
            PartitionPos pos;

            bool chk_gpt_t = !string.IsNullOrWhiteSpace(str_gpt_t);
            bool chk_label = !string.IsNullOrWhiteSpace(targetLabel);
            bool chk_crit_files = (null != keyfiles) && (0 < keyfiles.Count);
            bool ok;

            try
            {
                // MSFT_PartitionToVolume lists partition and volume pairs. A partition that the
                // provider does not pair with a volume is not seen in this loop and can only be
                // reached by the fallback below.
                ManagementClass mgmt_vol_part_class = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);

                foreach (ManagementObject volPartPair in mgmt_vol_part_class.GetInstances())
                {
                    partObj = null;
                    pos = null;
                    volObj = null;
                    volLabel = null;

                    Logger.Debug("FindPartObjects() Object Partition:" + volPartPair["Partition"] + ", Volume:" + volPartPair["Volume"]);

                    try
                    {
                        // Both endpoints of the pair are stored as WMI object paths, so each is
                        // bound into a ManagementObject before its properties are read.
                        partObj = new ManagementObject(new ManagementPath(volPartPair["Partition"].ToString()));
                        if (null == partObj)
                        {
                            Logger.Warn("FindPartObjects() Failed to convert to partition object!");
                            // Errors on a single pair skip that pair only. The outer catch handles
                            // failures of the enumeration itself.
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("FindPartObjects() Failed to get partition object. Exception" + ex);
                        continue;
                    }

                    try
                    {
                        pos = new PartitionPos(partObj);
                        Logger.Debug("FindPartObjects() Current Partition :" + pos);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("FindPartObjects() Failed to new PartitionPos. Exception" + ex);
                        continue;
                    }

                    // The type check runs before any volume or file access, so pairs of the wrong
                    // type cost no file probes.
                    curGptTypeStr = (string)partObj["GptType"];

                    if (chk_gpt_t)
                    {
                        ok = InnerUtils.isStringEqualIgoreCase(str_gpt_t, curGptTypeStr);
                        if (!ok)
                        {
                            Logger.Debug("FindPartObjects() GptType not matched! now:" + curGptTypeStr);
                            continue;
                        }
                    }

                    // A missing or unreadable volume leaves the label null. This only matters when
                    // a label filter is requested, and then the pair is rejected.
                    if (null != volPartPair["Volume"])
                    {
                        try
                        {
                            volObj = new ManagementObject(new ManagementPath(volPartPair["Volume"].ToString()));
                            if (null == volObj)
                            {
                                Logger.Warn("FindPartObjects() Failed to convert Volume object for PartitionPos:" + pos);
                            }
                            else
                            {
                                volLabel = (string)volObj["FileSystemLabel"];
                                Logger.Debug("FindPartObjects() Volume lable:" + volLabel);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("FindPartObjects() Failed to get Volume object for PartitionPos:" + pos + ". Exception" + ex);
                        }
                    }

                    // Key files are probed through the partition's GLOBALROOT path, not through a
                    // drive letter, so partitions without a letter can still match.
                    if (chk_crit_files)
                    {
                        ok = partHasAllFiles(keyfiles, pos);
                        Logger.Debug("FindPartObjects() Keyfiles matched? " + ok + ", Partition:" + pos + ", curGptTypeStr:" + curGptTypeStr + ", volLable:" + volLabel);
                        if (!ok)
                        {
                            continue;
                        }
                    }

                    if (chk_label)
                    {
                        // A blank label can never equal the target, so the pair is skipped with a
                        // warning instead of being compared.
                        if (string.IsNullOrWhiteSpace(volLabel))
                        {
                            Logger.Warn("FindPartObjects() Failed to get label! Partition:" + pos + ", curGptTypeStr:" + curGptTypeStr);
                            continue;
                        }

                        if (!InnerUtils.isStringEqualIgoreCase(targetLabel, volLabel))
                        {
                            Logger.Warn("FindPartObjects() Lable not matched! Target:" + targetLabel + ", Current:" + volLabel + ", Partition:" + pos + ", curGptTypeStr:" + curGptTypeStr);
                            continue;
                        }

                        Logger.Debug("FindPartObjects() Found matched partition! Label:" + volLabel + ", Partition:" + pos + ", curGptTypeStr:" + curGptTypeStr);
                    }

                    posList.Add(pos);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("FindPartObjects() exception:" + ex);
            }

            // The fallback runs only when nothing matched. With a label filter none is tried,
            // because a file-only scan cannot check labels.
            if (0 >= posList.Count)
            {
                if (chk_label)
                {
                    Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume so can't parse required volume label too! GptType: " + str_gpt_t);
                }
                else if( ((null != keyfiles) &&(0 < keyfiles.Count)) || SOSProfile.TORRITIX_SUPPORT_OEM_GUID.Equals(targetGptType))
                {
                    Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume without key files! Try find_comp_by_files... GptType: " + str_gpt_t);
                    // The file scan covers all MSFT_Partition instances, including partitions
                    // without a volume, and returns at most one partition. When keyfiles is null,
                    // which can happen for the OEM type, that call fails internally and returns
                    // null.
                    partObj = find_comp_by_files(keyfiles, targetGptType);

                    if (null == partObj)
                    {
                        Logger.Warn("FindPartObjects() failed to find by both MSFT_PartitionToVolume and find_comp_by_files!");
                    }
                    else
                    {
                        pos = new PartitionPos(partObj);
                        Logger.Info("FindPartObjects() find_comp_by_files found. Current Partition :" + pos);
                        posList.Add(pos);
                    }
                }
                else
                {
                    Logger.Warn("FindPartObjects() failed to find by MSFT_PartitionToVolume without key files! GptType: " + str_gpt_t);
                }
            }
            Logger.Info("FindPartObjects() exit Total count:" + posList.Count + ", gptType:" + str_gpt_t + ", targetLabel:" + targetLabel + ", keyfiles:" + InnerUtils.List2Str(keyfiles));

            return posList;
        }

        /// <summary>
        /// Returns true only if every file exists on the partition, and it stops at the first
        /// missing file. An empty list returns true.
        /// </summary>
        private static bool partHasAllFiles(List<string> targetFiles, PartitionPos partPos)
        {
            bool ok = true;
            int diskInd = partPos.disk_ind;
            int partInd = partPos.part_ind;
            foreach (string file in targetFiles)
            {
                string devObjPathStr = string.Format(disk_part_path_fmt, diskInd, partInd, file);
                if (!isTargetExist(devObjPathStr))
                {
                    ok = false;
                    break;
                }
            }
            return ok;
        }

        public static void mk_image_lnk(string mountpoint)
        {
            PartitionPos pos = new PartitionPos();

            ManagementObjectSearcher searcher;
            // Looks for a volume whose label is "IMAGE" in any case. The loop does not stop early,
            // so when several volumes match, the last one wins.
            searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_volume");
            string deviceID = string.Empty;
            foreach (ManagementObject win32_volume in searcher.Get())
            {
                if (win32_volume["Label"] != null &&
                    win32_volume["Label"].ToString().ToUpper() == "IMAGE" && win32_volume["DeviceID"] != null)
                {
                    deviceID = win32_volume["DeviceID"].ToString();
                }
            }
            if (string.IsNullOrEmpty(deviceID))
            {
                throw new Exception("Image not found");
            }
            string mgmt_scope_str = "\\\\.\\ROOT\\Microsoft\\Windows\\Storage";
            string mgmt_class_str = "MSFT_Partition";
            ManagementClass mmc_partition = new ManagementClass(mgmt_scope_str + ":" + mgmt_class_str);
            bool found = false;
            foreach (ManagementObject partition in mmc_partition.GetInstances())
            {
                object objGuid = partition["Guid"];
                if (objGuid != null)
                {
                    string partGuid = objGuid.ToString();
                    // Matches the partition whose Guid string occurs inside the volume DeviceID at
                    // a position after the start. For example, a Guid "{g}" is found within
                    // "\\?\Volume{g}\". The loop also keeps going, so the last matching
                    // partition's numbers are the ones linked.
                    if (partGuid != string.Empty && deviceID.IndexOf(partGuid) > 0)
                    {
                        object objDiskNum = partition["DiskNumber"];
                        object objPartNum = partition["PartitionNumber"];
                        if (objDiskNum != null && objPartNum != null)
                        {
                            pos.disk_ind = Convert.ToInt32(objDiskNum);
                            pos.part_ind = Convert.ToInt32(objPartNum);
                            found = true;
                        }
                    }
                }
            }
            // Throws when no volume carries the label, or when no partition Guid can be found in
            // its DeviceID.
            if (!found)
            {
                throw new Exception("Cannot find the disk number or partition number of the Image.");
            }
            // Links the partition root as a directory. No GPT type or key-file check is done on
            // this path.
            mksymlnk(pos, mountpoint, null, true);
        }

        /// <summary>
        /// Get the drive caption according to the volume lable.
        /// </summary>
        /// <param name="argLabel">The volume lable.</param>
        /// <returns>Return the drive caption if find the volume label, or return empty.</returns>
        public static string GetDriveCaptionByLabel(string argLabel)
        {
            ManagementObjectSearcher searcher;
            // Compares labels without regard to case by upper-casing both sides. The first
            // matching volume that has a short drive-letter caption is returned.
            searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_volume");
            foreach (ManagementObject win32_volume in searcher.Get())
            {
                if (win32_volume["Label"] != null &&
                    win32_volume["Label"].ToString().ToUpper() == argLabel.ToUpper() && 
                    win32_volume["Caption"] != null)
                {
                    string caption = win32_volume["Caption"].ToString();
                    // Only drive-letter captions such as "D:\" (three characters) are returned.
                    // Volumes without a letter report a \\?\Volume path caption and are skipped,
                    // which can lead to an empty result even when the label exists.
                    if (!caption.StartsWith(@"\\?\") && caption.Length <= 3)
                    {
                        return caption;
                    }
                }
            }
            return string.Empty;
        }

    }//CLASS
}//NAMESPACE
