/*
 * Provides quiet file and directory helpers that log failures through LogWrapper and return a
 * bool, empty string or zero instead of throwing, plus helpers that map paths onto the main OS
 * partition. Several helpers build on each other: MoveFile calls DeleteFileQuietly,
 * CreateDirQuietly calls DeleteDirQuietly, CopyDirectory recurses through CopyFile, and
 * CopyDirectoryQuietly recurses through CopyFileQuietly. CreateTempDirectory relies on
 * CreateDirQuietly with forced cleaning. MainOSPartition computes its folder and root strings
 * once, when the type is initialised, and its two methods compare and rewrite paths against them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Security;
using SoltaDor;
namespace utilities
{
    /// <summary>
    /// Static helpers with no shared state; each method catches its own exceptions, so callers must
    /// check the returned value instead of relying on exceptions.
    /// </summary>
    public class FileUtils
    {
        public static bool CopyFileQuietly(string sourceFile, string targetFile)
        {
            // Null or empty paths are rejected before any disk access, so they yield false without
            // a log entry.
            if (string.IsNullOrEmpty(targetFile)
                || string.IsNullOrEmpty(sourceFile))
            {
                return false;
            }

            bool bSuccess = true;
            try
            {
                 // A missing source is reported as false without logging; only exceptions reach
                 // the error log.
                 if (File.Exists(sourceFile))
                {
                    // The target's parent folder is created first because File.Copy fails when the
                    // destination directory does not exist.
                    string dir = Path.GetDirectoryName(targetFile);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // The overwrite flag is true, so an existing target is replaced rather than
                    // causing a failure.
                    File.Copy(sourceFile, targetFile, true);
                }
                else
                {
                    bSuccess = false;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error occured while copying file " + sourceFile + " to " + targetFile + ". Error: " + ex.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        public static bool DeleteFileQuietly(string file)
        {
            bool bSuccess = false;
            try
            {
                // A missing file counts as success, so callers get true whether the file was
                // deleted or was never there.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                bSuccess = true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error occured while deleting file " + file + ". Error: " + ex.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        public static bool MoveFile(string srcPath, string destPath)
        {
            bool bSuccess = false;
            try
            {
                // The delete result is ignored; if the destination could not be removed, File.Move
                // throws because the target exists, and the catch returns false.
                DeleteFileQuietly(destPath);
                System.IO.File.Move(srcPath, destPath);
                bSuccess = true;
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged here, unlike the other helpers, which log the full
                // exception text.
                LogWrapper.Logger.Error("Error occured while moving file " + srcPath + " to " + destPath + ". Message: " + ex.Message);
            }

            return bSuccess;
        }

        public static string AppendFileNumberIfExists(string file)
        {
            // A null or non-existent path is returned unchanged; numbering happens only when the
            // name is already taken.
            if (file != null && File.Exists(file))
            {
                string dir = Path.GetDirectoryName(file);
                string name = Path.GetFileNameWithoutExtension(file);
                string ext = Path.GetExtension(file);

                uint attempts = 0;

                //DESKTOP DCSP REV (3).PDF 
                Regex r = new System.Text.RegularExpressions.Regex(@"\(([0-9]+)\)$");
                // The pattern matches a trailing "(digits)" on the name without its extension, so
                // a name already numbered continues from that number instead of gaining a second
                // suffix.
                System.Text.RegularExpressions.Match m = r.Match(name);
                string joinChar = " ";
                if (m.Success)
                {
                    // An existing number keeps the space that came before it inside name, so no
                    // join character is added. Example: "report (3).pdf" leaves name "report " and
                    // the loop yields "report (4).pdf".
                    joinChar = string.Empty;

                    string numStr = m.Groups[1].Captures[0].Value;

                    uint outUint = 0;
                    // A number too large for uint fails TryParse, so attempts stays 0 and counting
                    // restarts at 1.
                    if (uint.TryParse(numStr, out outUint))
                    {
                        attempts = outUint;
                    }

                    name = name.Replace("(" + numStr + ")", "");
                }


                // Increments before each check, so the first candidate is number attempts + 1.
                // Example: "report.pdf" exists, giving "report (1).pdf", then "report (2).pdf" if
                // that is also taken, until a free name is found.
                do
                {
                    attempts++;
                    file = Path.Combine(dir, string.Format("{0}{3}({1}){2}", name, attempts, ext, joinChar));
                }
                while (File.Exists(file));
            }



            return file;
        }

        public static string GetScratchspaceDir(string filePathHint, string subDir, long minSize)
        {
            string fileDir = null;
            // The OS partition root is looked up first; a volume named "OS" is used only when that
            // lookup returns nothing.
            string driveRoot = PartitionInfoMng.GetMountedDriveRoot(PartitionType.OS);
            if (string.IsNullOrWhiteSpace(subDir))
            {
                subDir = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(driveRoot))
            {
                driveRoot = Drive_Utilities.GetVolumeByName("OS")?.logicalDrive;
            }

            if (!string.IsNullOrWhiteSpace(driveRoot))
            {
                DriveInfo di = new DriveInfo(driveRoot);

                // 17179869184 is 16 × 1024³ bytes.
                long defaultMinSize = 17179869184L;

                if (minSize <= 0)
                {
                    minSize = defaultMinSize; // 16GB by default
                }

                //DirSize is too slow, using free space instead
                if (di.AvailableFreeSpace > minSize)
                {
                    // Free space must be strictly greater than minSize. An empty subDir leaves the
                    // downloads folder itself as the result.
                    fileDir = Path.Combine(di.RootDirectory.FullName, @"ProgramData\Torritix\SARemediation\downloads", subDir);
                }
            }

            // Falls back to the hint file's own folder when no drive root was found or free space
            // was too small. The result is null when both routes fail.
            if (fileDir == null && !string.IsNullOrWhiteSpace(filePathHint))
            {
                fileDir = Path.GetDirectoryName(filePathHint);
            }
            return fileDir;
        }

        public static bool DeleteDirQuietly(string path, bool recursive = false)
        {
            bool bSuccess = false;
            try
            {
                //delete the file, if it is existed
                if (Directory.Exists(path))
                {
                    // recursive false makes Directory.Delete throw on a non-empty folder, which is
                    // logged and turned into false.
                    Directory.Delete(path, recursive);
                }
                // A path that does not exist counts as success, as in DeleteFileQuietly.
                bSuccess = true;
            }

            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error occured while deleting path " + path + ". Error: " + ex.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        public static bool CreateDirQuietly(string path, bool forceClean = false)
        {
            bool bSuccess = false;
            try
            {
                if (Directory.Exists(path))
                {
                    // Without forceClean an existing folder is kept with its contents; with it,
                    // the folder is deleted recursively and created again empty.
                    if (forceClean)
                    {
                        // Returns false straight away if the old folder could not be removed, so
                        // no half-cleaned folder is recreated.
                        if (!DeleteDirQuietly(path, true))
                        {
                            return false;
                        }
                        Directory.CreateDirectory(path);
                    }
                }
                else
                {
                    Directory.CreateDirectory(path);
                }
                bSuccess = true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error occured while creating path " + path + ". Error: " + ex.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }

        public static bool CreateDirQuietly(DirectoryInfo dir, bool forceClean = false)
        {
            // dir must not be null; dir.FullName is read outside any try block, so a null throws
            // to the caller.
            return CreateDirQuietly(dir.FullName, forceClean);
        }

        /// <summary>
        /// Sets the file attributes for the specified file or directory.
        /// </summary>
        /// <param name="path">The target file or directory.</param>
        /// <param name="attrs">The file attibutes to set.</param>
        /// <returns>The previous file attibutes or Hidden|System|IntegrityStream for invalid paths.</returns>
        public static FileAttributes SetFileAttributes(string path, FileAttributes attrs)
        {
            // This flag combination is the value returned when the current attributes cannot be
            // read.
            FileAttributes prevAttr = FileAttributes.Hidden | FileAttributes.System | FileAttributes.IntegrityStream;
            try
            {
                // Attributes are read before they are set. If the read succeeds but the write
                // throws, the real previous attributes are still returned.
                prevAttr = File.GetAttributes(path);
                File.SetAttributes(path, attrs);
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error($"SetFileAttributes -> {ex.Message}");
            }

            return prevAttr;
        }

        public static string GetValidFullPath(string path)
        {
            string fullPath = string.Empty;

            try
            {
                // Returns an empty string on failure, so callers test for empty rather than
                // catching exceptions.
                fullPath = System.IO.Path.GetFullPath(path);
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("GetValidFullPath failed with exception: " + ex);
            }
            return fullPath;
        }

        public static string GetFileSizeDisplayName(long argFileSize)
        {
            string precision = "#.##";

            int K = 1024;

            float resSizeF = 0.0F;

            // Each step compares the integer quotient with 1024 to pick the unit, then divides as
            // a float for the fraction. Example: 5,000,000 gives 4882 KB, which is not below 1024,
            // then 4 MB, which is, so the result is 5000000 / 1048576 = 4.768, printed as
            // "4.77MB".
            if (argFileSize < K)
            {
                // Values below 1024, including negatives, print as whole bytes. Example: 512 gives
                // "512B".
                return argFileSize.ToString() + "B";
            }
            else if (argFileSize / K < K)
            {
                resSizeF = (float)argFileSize / K;
                // The "#.##" format drops trailing zeros. Example: 1536 gives 1.5, printed as
                // "1.5KB"; 1024 prints as "1KB".
                return resSizeF.ToString(precision) + "KB";
            }
            else if (argFileSize / K / K < K)
            {
                resSizeF = (float)argFileSize / K / K;
                return resSizeF.ToString(precision) + "MB";
            }
            else if (argFileSize / K / K / K < K)
            {
                resSizeF = (float)argFileSize / K / K / K;
                return resSizeF.ToString(precision) + "GB";
            }
            else
            {
                // Everything from 1024 GB upward is shown in TB, with no larger unit.
                resSizeF = (float)argFileSize / K / K / K / K;
                return resSizeF.ToString(precision) + "TB";
            }
        }

        public static long GetFileLength(string filePath)
        {
            long fileSize = 0;
            // A missing file and an empty file both return 0.
            if (File.Exists(filePath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                fileSize = fileInfo.Length;
            }

            return fileSize;
        }

        public static string TranslatePathToSysDir(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // The name is appended with a backslash to the system directory. Empty input
                // returns an empty string rather than the bare directory.
                return Environment.SystemDirectory + @"\" + fileName;
            }

            return string.Empty;
        }


        /// <summary>
        /// copy the file. note that std C# CopyTo won't flush the file. it may fail later if copy busy.
        /// </summary>
        /// <param name="sourceFile">source file full path</param>
        /// <param name="targetFile">target file full path</param>
        /// <param name="shouldFlush">shoud flush the file.</param>
        /// <param name="shouldOverwrite">should overwrite.</param>
        /// <returns></returns>
        public static bool CopyFile(string sourceFile, string targetFile, bool shouldFlush = true, bool shouldOverwrite = true)
        {
            if (string.IsNullOrEmpty(targetFile)
                || string.IsNullOrEmpty(sourceFile))
            {
                return false;
            }

            bool bSuccess = true;

            try
            {
                if (File.Exists(sourceFile))
                {
                    // An existing target blocks the copy only when overwriting is off; otherwise
                    // it is deleted first, which is why File.Copy below can run without an
                    // overwrite flag.
                    if (shouldOverwrite || !File.Exists(targetFile))
                    {
                        if (File.Exists(targetFile))
                        {
                            File.Delete(targetFile);
                        }

                        if (shouldFlush)
                        {
                            // The target is deleted just before this, so OpenOrCreate always
                            // starts from an empty file.
                            using (FileStream targetFileStream = new FileStream(targetFile, FileMode.OpenOrCreate))
                            {
                                // FileShare.ReadWrite lets the source be read while other
                                // processes still hold it open for writing.
                                using (FileStream sourceFileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    sourceFileStream.CopyTo(targetFileStream);
                                }
                                // Flush(true) also flushes the operating system's buffers to disk
                                // before the stream is closed, unlike the File.Copy branch.
                                targetFileStream.Flush(true);
                                LogWrapper.Logger.Debug("Copy File \"" + sourceFile + "\" to File \"" + targetFile + "\" with forced flushing.");
                            }
                        }
                        else
                        {
                            File.Copy(sourceFile, targetFile);
                            LogWrapper.Logger.Debug("Copy File \"" + sourceFile + "\" to File \"" + targetFile + "\" without forced flushing.");
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Warn("File \"" + targetFile + "\" exists and overwritting is disabled.");
                        bSuccess = false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Warn("File \"" + sourceFile + "\" doesn't exist.");
                    bSuccess = false;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error occurs when invoking CopyFile(): " + ex);
                bSuccess = false;
            }

            return bSuccess;
        }

        public static bool IsValidFileName(string fileName)
        {
            bool bRet = false;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                LogWrapper.Logger.Warn("The file name can't be empty or writespace.");
            }
            else
            {
                // Only the characters invalid in a file name are checked, so directory separators
                // make a full path fail.
                bRet = fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
            }

            return bRet;
        }

        /// <summary>
        /// Copy the directory recursively. Note that Fail-True, all sub-directories and files will be copied even the whole process is fail.
        /// </summary>
        /// <param name="srcDirPath">The copied directory path.</param>
        /// <param name="destDirPath">Destination directory path.</param>
        /// <returns>Success-True,Fail-False</returns>
        public static bool CopyDirectory(string srcDirPath, string destDirPath)
        {
            bool bRet = false;
            bool bHasError = false;
            try
            {
                if (string.IsNullOrWhiteSpace(srcDirPath) || string.IsNullOrWhiteSpace(destDirPath))
                {
                    LogWrapper.Logger.Warn("The sourceDirectoryName or destDirectoryName can't be empty or writespace.");
                    return false;
                }

                // The destination root is created even if some of the copies below fail.
                if (!Directory.Exists(destDirPath))
                {
                    Directory.CreateDirectory(destDirPath);
                }

                // Files are copied through CopyFile with its defaults, so each file is flushed and
                // overwritten. A failed file marks the result false but the loop goes on.
                foreach (string file in Directory.GetFiles(srcDirPath))
                {
                    if (!CopyFile(file, Path.Combine(destDirPath, Path.GetFileName(file))))
                    {
                        bHasError = true;
                    }
                }

                foreach (string folder in Directory.GetDirectories(srcDirPath))
                {
                    // Recursion copies each subfolder into a folder of the same name. An exception
                    // while listing one level is caught by that level's call and reported only as
                    // false.
                    if (!CopyDirectory(folder, Path.Combine(destDirPath, Path.GetFileName(folder))))
                    {
                        bHasError = true;
                    }
                }

                // True only when every file and every subfolder, at every depth, copied without
                // error.
                bRet = !bHasError;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("CopyDirectory Exception:" + ex);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Copy the directory recursively quitely.
        /// </summary>
        /// <param name="srcDirPath"></param>
        /// <param name="destDirPath"></param>
        /// <param name="stopWhileError">wheather stop copying while error encountered</param>
        /// <returns>Success-True,Fail-False</returns>
        public static bool CopyDirectoryQuietly(string srcDirPath, string destDirPath, bool stopWhileError = false)
        {
            bool bRet = false;
            bool bHasError = false;
            try
            {
                if (string.IsNullOrWhiteSpace(srcDirPath) || string.IsNullOrWhiteSpace(destDirPath))
                {
                    LogWrapper.Logger.Warn("The sourceDirectoryName or destDirectoryName can't be empty or writespace.");
                    return false;
                }

                if (!Directory.Exists(destDirPath))
                {
                    Directory.CreateDirectory(destDirPath);
                }

                foreach (string file in Directory.GetFiles(srcDirPath))
                {
                    // Uses CopyFileQuietly, which overwrites and creates the target's parent
                    // folder but does not flush.
                    if (!CopyFileQuietly(file, Path.Combine(destDirPath, Path.GetFileName(file))))
                    {
                        if (stopWhileError == true)
                        {
                            // With stopWhileError the first failed file ends the copy, leaving any
                            // files already copied in place.
                            return false;
                        }
                        else
                        {
                            bHasError = true;
                        }
                    }
                }

                foreach (string folder in Directory.GetDirectories(srcDirPath))
                {
                    // stopWhileError is passed down, so a failure anywhere in the tree stops the
                    // copy at every level above it.
                    if (!CopyDirectoryQuietly(folder, Path.Combine(destDirPath, Path.GetFileName(folder)), stopWhileError))
                    {
                        if (stopWhileError == true)
                        {
                            return false;
                        }
                        else
                        {
                            bHasError = true;
                        }
                    }
                }

                bRet = !bHasError;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("CopyDirectory Exception:" + ex);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Create a temporary direcotry with the specified prefix.
        /// </summary>
        /// <param name="parent">The parent directory where contains the tempoary file.</param>
        /// <param name="prefix">The prefix that using for naming a temporary directory.</param>
        /// <returns>The full path to the temporary directory. returns empty string if encountered error.</returns>
        public static string CreateTempDirectory(string parent, string prefix = "")
        {
            try
            {
                // A null or empty parent returns an empty string before any path is built.
                if (string.IsNullOrEmpty(parent)) return string.Empty;

                // The random file name loses its extension and gets the prefix, so the folder name
                // is the prefix plus random characters.
                string tmpPath = Path.Combine(parent, prefix + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
                // forceClean is true, so a folder that already has this name is wiped and
                // recreated. The result is empty on any failure.
                return CreateDirQuietly(tmpPath, true) ? tmpPath : string.Empty;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("CreateTempDirectory Exception:" + ex);
                return string.Empty;
            }
        }

        public static string AddSuffix(string filename, string suffix)
        {
            // The suffix goes between the name and the extension. Example: "C:\a\b.txt" with
            // "_old" gives "C:\a\b_old.txt". Empty filename or suffix returns an empty string.
            if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(suffix))
            {
                string dirName = Path.GetDirectoryName(filename);
                string fileName = Path.GetFileNameWithoutExtension(filename);
                string extName = Path.GetExtension(filename);
                return Path.Combine(dirName, fileName + suffix + extName);
            }
            return string.Empty;
        }

        public static long GetDirectorySize(DirectoryInfo di, bool ignoreSystemHiddenFile = false)
        {
            try
            {
                if (!di.Exists)
                {
                    return 0;
                }

                long size = 0;

                // Add file sizes.
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo fi in files)
                {
                    // HasFlag with two flags is true only when both are set, so files that are
                    // System but not Hidden, or the reverse, are still counted.
                    if (ignoreSystemHiddenFile && fi.Attributes.HasFlag(FileAttributes.System | FileAttributes.Hidden))
                    {
                        continue;                        
                    }

                    size += fi.Length;
                }


                // Add subdirectory sizes.
                DirectoryInfo[] subFolders = di.GetDirectories();
                if (subFolders.Length > 0)
                {
                    for (int i = 0; i < subFolders.Length; i++)
                    {
                        //WORKAROUND
                        //skip junction folders, e.g.
                        //r\PROGRAMDATA\Package Cache\{B3C2E41E-A8A5-4F6F-982C-576604255BF8}v14.16.27024\packages\vcRuntimeAdditional_x86\Setup\vc\UTILS\SymIndex\doc\sdkrefs.chm
                        if (subFolders[i].Attributes == (FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Directory | FileAttributes.Hidden | FileAttributes.NotContentIndexed))
                        {
                            continue;
                        }
                        // Each subfolder is summed by recursion. A subfolder that throws returns 0
                        // from its own call, so its size is left out while the rest of the total
                        // is kept.
                        size += GetDirectorySize(subFolders[i], ignoreSystemHiddenFile);
                    }
                }

                return size;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"Exception on Get Dircetory Size: {ex}");
                // An exception at this level, for example while listing files, discards everything
                // counted so far at this level and returns 0.
                return 0;
            }
        }

        /// <summary>
        /// add retry mechanism in write text.
        /// </summary>
        /// <param name="fullPath">file path</param>
        /// <param name="content">content to write</param>
        /// <returns>true -success, false-fail</returns>
        public static bool WriteAllText(string fullPath, string content)
        {
            int retry = 5;
            // The post-decrement test runs for retry values 5 through 1, giving five attempts.
            while (0 < retry--)
            {
                try
                {
                    File.WriteAllText(fullPath, content);
                    return true;
                }
                catch (IOException exIO)
                {
                    LogWrapper.Logger.Error("IOException on WriteAllText : " + exIO.Message);
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("Exception on write text: " + ex.Message);

                }
                // Waits 100 ms after each failure, including the fifth, so a write that never
                // succeeds takes at least half a second before false is returned.
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }


        public static bool DeleteDirByScript(string path, string doNotDeleteDir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);

                // Returns false only when the folder is missing; the folder itself is never
                // removed, only its contents.
                if (!Directory.Exists(di.FullName))
                {
                    return false;
                }

                string cmdLine = string.Empty;
                string stdText = string.Empty;

                string cmdPath = TranslatePathToSysDir("cmd.exe");

                DirectoryInfo[] subDirs = di.GetDirectories();
                if (subDirs.Length > 0)
                {
                    foreach (DirectoryInfo d in subDirs)
                    {
                        //Y11629 - WPF app installer folder seems causing the probelm a Windows folder after TC update
                        if (d.FullName.Equals(doNotDeleteDir, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // rd /s /q removes the whole subtree without asking. The path is quoted so
                        // names containing spaces stay one argument.
                        cmdLine = @"/c rd /s/q " + "\"" + d.FullName + "\"";
                        LogWrapper.Logger.Info("delete dir cmd:" + cmdLine);
                        // The command's output and result are not checked, so a folder that could
                        // not be removed still lets the method return true.
                        ProcessHelper.ExecuteCMD(cmdPath, cmdLine, out stdText);
                    }
                }

                FileInfo[] subFiles = di.GetFiles();
                if (subFiles.Length > 0)
                {
                    foreach (FileInfo fi in subFiles)
                    {
                        // del /a matches files whatever their attributes, so hidden and system
                        // files are removed too.
                        cmdLine = @"/c del /a " + "\"" + fi.FullName + "\"";
                        LogWrapper.Logger.Info("delete file cmd:" + cmdLine);
                        ProcessHelper.ExecuteCMD(cmdPath, cmdLine, out stdText);
                    }
                }
                // True means the listed commands were started, not that every item was deleted.
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"Exception on DeleteDirByScript: {ex}");
                return false;
            }
        }

    }

    /// <summary>
    /// Matches and rewrites paths given relative to a drive root against this machine's Program
    /// Files and ProgramData subfolders, which are computed once when the type is first used.
    /// </summary>
    public class MainOSPartition
    {
        private static readonly string EXCALIBUR_TORRITIX_NAME = @"Torritix";
        /// <summary>
        /// ProgramW6432 is read first to get the 64-bit Program Files folder even from a 32-bit
        /// process; the special-folder value is used only when that variable is missing.
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_FOLDER = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), EXCALIBUR_TORRITIX_NAME);
        private static readonly string EXCALIBUR_PROMGRAMDATA_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), EXCALIBUR_TORRITIX_NAME);
        /// <summary>
        /// A fixed English "Program Files" form, so relative paths written that way still match
        /// when the local Program Files folder has another name.
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_EN_NAME = $"Program Files{Path.DirectorySeparatorChar}{EXCALIBUR_TORRITIX_NAME}";
        private static readonly string EXCALIBUR_PROGRAMFILES_ROOT = new DirectoryInfo(EXCALIBUR_PROGRAMFILES_FOLDER).Root.ToString();
        private static readonly string EXCALIBUR_PROMGRAMDATA_ROOT = new DirectoryInfo(EXCALIBUR_PROMGRAMDATA_FOLDER).Root.ToString();
        /// <summary>
        /// Strips the drive root to leave a root-relative name. Example: "C:\Program
        /// Files\&lt;folder&gt;" with root "C:\" becomes "Program Files\&lt;folder&gt;".
        /// </summary>
        private static readonly string EXCALIBUR_PROGRAMFILES_NAME = EXCALIBUR_PROGRAMFILES_FOLDER.Replace(EXCALIBUR_PROGRAMFILES_ROOT, string.Empty);
        private static readonly string EXCALIBUR_PROMGRAMDATA_NAME = EXCALIBUR_PROMGRAMDATA_FOLDER.Replace(EXCALIBUR_PROMGRAMDATA_ROOT, string.Empty);

        public static bool IsVaildMainOSFile(string target)
        {
            // target must be root-relative and non-null; a path that still starts with a drive
            // letter never matches these prefixes.
            if (target.StartsWith(EXCALIBUR_PROGRAMFILES_NAME, StringComparison.CurrentCultureIgnoreCase) ||
                target.StartsWith(EXCALIBUR_PROGRAMFILES_EN_NAME, StringComparison.CurrentCultureIgnoreCase) ||
                target.StartsWith(EXCALIBUR_PROMGRAMDATA_NAME, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Format with local path.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static string GetLocalFullPath(string target)
        {
            // ProgramData is checked first. Any target that is not ProgramData-relative falls to
            // the Program Files branch, even if it matched neither prefix.
            if (target.StartsWith(EXCALIBUR_PROMGRAMDATA_NAME, StringComparison.CurrentCultureIgnoreCase))
            {
                // Replace removes every occurrence of the prefix, not just the leading one. The
                // separator left at the start is then dropped so Path.Combine treats the rest as
                // relative.
                target = target.Replace(EXCALIBUR_PROMGRAMDATA_NAME, string.Empty);
                if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    target = target.Substring(1);
                }
                // Example: "ProgramData\<folder>\logs\a.txt" becomes "logs\a.txt", which is then
                // joined to the local ProgramData subfolder.
                target = Path.Combine(EXCALIBUR_PROMGRAMDATA_FOLDER, target);
            }
            else
            {
                // Both the local and the English Program Files forms are removed, so either
                // spelling maps to the same local folder.
                target = target.Replace(EXCALIBUR_PROGRAMFILES_NAME, string.Empty)
                               .Replace(EXCALIBUR_PROGRAMFILES_EN_NAME, string.Empty);

                if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    target = target.Substring(1);
                }

                target = Path.Combine(EXCALIBUR_PROGRAMFILES_FOLDER, target);
            }
            return target;
        }
    }
}
