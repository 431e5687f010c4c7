/*
 * Builds an XML manifest that lists files with their relative target path and MD5 hash, then saves
 * it to disk. A ManifestDumper holds one in-memory XmlDocument whose root element collects a
 * filenode per file. The gen_filenode methods only append to that document, so several calls on
 * one instance accumulate into a single manifest. dump then writes whatever has been gathered. The
 * static helpers create a fresh instance, scan one source tree with an ignore list, and dump it to
 * a per-partition path from DorviNor.MainOSContents.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace utilities
{
    public class ManifestDumper
    {
        protected string tag_root = "localfiles";
        protected string tag_filenode = "filenode";
        protected string tag_targetpath = "target_path";
        protected string tag_md5 = "md5";
        protected string tag_info = "info";
        protected string tag_base_installer_path = "base_installer_path";

        /// <summary>
        /// Per-instance document, so each dumper produces one independent manifest.
        /// </summary>
        XmlDocument _dumper = new XmlDocument();

        public ManifestDumper()
        {
            _dumper.AppendChild(_dumper.CreateXmlDeclaration("1.0", "utf-8", null));
            // The root must be the last child added here, since every filenode is appended through
            // _dumper.LastChild.
            _dumper.AppendChild(_dumper.CreateElement(tag_root));
        }

        /// <summary>
        /// Each key of ScanFiles is a directory relative to strMountdir, and its value lists file
        /// names in it, or "*" to take the whole subtree recursively. Missing directories, empty
        /// lists and names of files that don't exist produce no node.
        /// </summary>
        public void gen_filenode_by_Files(string strMountdir, Dictionary<string, List<string>> ScanFiles)
        {
            // An empty map writes nothing and is logged as an error, leaving only the root
            // element.
            if (ScanFiles.Count == 0)
            {
                LogWrapper.Logger.Error("generate manifest fail because file count is zero");
                return;
            }
            foreach (KeyValuePair<string, List<string>> item in ScanFiles)
            {
                LogWrapper.Logger.Debug("Mountdir :" + strMountdir + "relative dir:" + item.Key);
                // The try covers one directory entry at a time, so an IO or hashing failure is
                // logged and the loop moves on to the next key; nodes already appended for this
                // key stay.
                try
                {
                    String thisDir = System.IO.Path.Combine(strMountdir, item.Key);
                    if (!Directory.Exists(thisDir) || item.Value.Count == 0)
                        continue;
                    // A "*" entry overrides the other names for that key: the whole directory is
                    // walked with strMountdir as prefix and no ignore list.
                    if ( item.Value.Exists(s => String.Equals("*", s) ))
                    {
                        //if all files should be scaned
                        gen_filenode_by_path(thisDir, strMountdir);
                        continue;
                    }

                    foreach (var filename in item.Value)
                    {
                        String fullFileName = System.IO.Path.Combine(thisDir, filename);
                        if (File.Exists(fullFileName))
                        {
                            
                            XmlNode file = _dumper.LastChild.AppendChild(_dumper.CreateElement(tag_filenode));

                            XmlNode node_path = _dumper.CreateElement(tag_targetpath);

                            // Replace removes the mount directory text, e.g. mount C:\mnt and file
                            // C:\mnt\a\b.txt give \a\b.txt.
                            node_path.InnerText = fullFileName.Replace(strMountdir, string.Empty);
                            file.AppendChild(node_path);
                            node_path = _dumper.CreateElement(tag_md5);
                            node_path.InnerText = Utils.GenerateMD5FromFile(fullFileName);
                            file.AppendChild(node_path);

                        }
                    }
                }
                catch (System.Exception msg)
                {
                    LogWrapper.Logger.Error("gen manifest xml:" + msg.Message);
                }
            }
            return;
            
        }

        /// <summary>
        /// Recursively appends a filenode for every non-system file under path, handling the files
        /// first and then the subdirectories. When pref is set it is removed from the stored paths.
        /// ignore_path entries match case-insensitively against either the full path or the
        /// pref-stripped path, and a matched directory is not descended into.
        /// </summary>
        public void gen_filenode_by_path(string path, string pref = null, List<string> ignore_path = null)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            // Listing path itself sits outside any try, so a missing or unreadable top directory
            // throws to the caller. Per-file failures are swallowed silently, and a failure while
            // hashing leaves that filenode with a target_path but no md5.
            foreach (FileInfo file in dir.GetFiles())
            {
                try
                {
                    if (file.Attributes.HasFlag(FileAttributes.System))
                        continue;
                    if (ignore_path != null)
                    {
                        // Example: with pref C:\src and entry \Logs, the directory C:\src\Logs
                        // matches and is skipped whole; files inside it are never reached.
                        if (ignore_path.Find(s => s.ToLower().Equals(file.FullName.ToLower())) != null ||
                            (pref != null) && (ignore_path.Find(s => s.ToLower().Equals(file.FullName.Replace(pref,string.Empty).ToLower())) != null))
                            continue;
                    }
                    XmlNode n = _dumper.LastChild.AppendChild(_dumper.CreateElement(tag_filenode));
                    // target path
                    XmlNode pnode = _dumper.CreateElement(tag_targetpath);
                    // An empty pref keeps the full path, like null.
                    if (pref != null && pref != string.Empty)
                    {
                        pnode.InnerText = file.FullName.Replace(pref, string.Empty);
                    }
                    else
                    {
                        pnode.InnerText = file.FullName;
                    }
                    n.AppendChild(pnode);
                    // md5
                    pnode = _dumper.CreateElement(tag_md5);
                    pnode.InnerText = Utils.GenerateMD5FromFile(file.FullName);
                    n.AppendChild(pnode);
                }// try
                catch (System.Exception)
                {
                }// catch
            }// foreach
            foreach (DirectoryInfo dir_t in dir.GetDirectories())
            {
                try
                {
                    if (dir_t.Attributes.HasFlag(FileAttributes.System))
                        continue;
                    if (ignore_path != null)
                    {
                        if(ignore_path.Find(s=>s.ToLower().Equals(dir_t.FullName.ToLower()))!=null||
                            (pref!=null)&&(ignore_path.Find(s => s.ToLower().Equals(dir_t.FullName.Replace(pref,string.Empty).ToLower())) != null))
                            continue;
                    }
                    gen_filenode_by_path(dir_t.FullName, pref, ignore_path);
                }// try
                catch (System.Exception ex)
                {
                    // Unlike a file, a skipped subtree is logged with its path.
                    LogWrapper.Logger.Error("gen manifest xml, skipped " + dir_t.FullName + ": " + ex.Message);
                }// catch
            }//foreach
        }//method

        /// <summary>
        /// A null or empty path writes nothing. An existing file is deleted first and the parent
        /// directory is created before saving.
        /// </summary>
        public void dump(string path)
        {
            if (path == null || path == String.Empty)
                return;
            if (File.Exists(path))
                File.Delete(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _dumper.Save(path);
        }
        
        /// <summary>
        /// generate dumper for TorritixSupport
        /// </summary>
        /// <param name="src"></param>
        public static void dump_dellsupport(string src)
        {
            string final_dest = DorviNor.MainOSContents.GetPartLocalManPath("DELLSUPPORT");
            ManifestDumper dumper = new ManifestDumper();

            //special code here, only save those related file for futrue use
            if (Directory.Exists(src))
            {
                // These entries are relative to src because src is also passed as pref. They prune
                // those subtrees, or the single file, directly under src.
                List<string> ignore_path = new List<string> { @"\Logs", @"\telemetry\events.xml", @"\sources", @"\data" };
                dumper.gen_filenode_by_path(src, src, ignore_path);
            }
            
            // Runs even when src is missing, writing a manifest with an empty root element.
            dumper.dump(final_dest);
        }
        
        /// <summary>
        /// generate dumper for ESP(efi)
        /// </summary>
        /// <param name="src"></param>
        public static void dump_esp(string src)
        {
            string final_dest = DorviNor.MainOSContents.GetPartLocalManPath("ESP");
            //can not dump all files & folders
            string scr_torritix= System.IO.Path.Combine(src, "EFI\\Torritix");
            ManifestDumper dumper = new ManifestDumper();
            //check EFI\Torritix and dump all files in it
            if (Directory.Exists(scr_torritix))
            {
                // Paths are stripped of src, not of the Torritix folder, so stored target paths
                // and this entry both start with \EFI\Torritix.
                List<string> ignore_path = new List<string> { @"\EFI\Torritix\Logs" };

                dumper.gen_filenode_by_path(scr_torritix, src, ignore_path);
            }
            dumper.dump(final_dest);

        }
        
    }//class



}//namespace
