/*
 * Wraps the Xceed zip and file-system libraries to create, update, split, count and extract zip
 * archives, and to move folder contents with progress. A static constructor sets the license keys
 * for all three libraries before any member runs. Every zipping method opens its archive through
 * getZipArchiveFile, which creates an empty file when needed and applies file-time headers,
 * optional splitting and TempPath. Methods returning int give 0 on success, -1 for a missing
 * source, -2 for a full disk and otherwise an HResult. ZipMultipleFiles reports through callbacks
 * instead and has no catch of its own.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xceed.FileSystem;
using Xceed.FileSystem.Windows;
using Xceed.Zip;

namespace utilities
{
    public class ZipCompress
    {
        private const string ENCODED_XCEED_LICENSE = "<BASE64_XCEED_LICENSE_KEY>";

        static ZipCompress()
        {
            Xceed.Zip.Licenser.LicenseKey = Base64Utils.DecodeBase64Data(ENCODED_XCEED_LICENSE);
            Xceed.FileSystem.Licenser.LicenseKey = Base64Utils.DecodeBase64Data(ENCODED_XCEED_LICENSE);
            Xceed.FileSystem.Windows.Licenser.LicenseKey = Base64Utils.DecodeBase64Data(ENCODED_XCEED_LICENSE);
        }

        /// <summary>
        /// Used by getZipArchiveFile only when the directory exists; otherwise the archive keeps
        /// the library default, which SetCompressDefaultTempPath changes for all archives.
        /// </summary>
        public string TempPath { get; set; }

        /// <summary>
        /// rootPrefix and dirPrefix belong to the instance and are rewritten by each ZipSingleFile
        /// or ZipFolder call, so concurrent calls on one instance overwrite each other's values.
        /// </summary>
        private string rootPrefix = null;
        private string dirPrefix = null;
        private string logPrefix = "Zip Msg: ";

        public static void SetCompressDefaultTempPath(string path)
        {
            // Sets a process-wide default through a static property, which affects every later
            // archive that has no TempFolder of its own.
            ZipArchive.DefaultTempFolder = new Xceed.FileSystem.Windows.WindowsDiskFolder(path);
        }

        public static bool MoveFilesWithProgress(string source, string dest, bool stopWhileError = false,
                                            Action<int> reportProgressCallback = null)
        {
            // Returns false without touching anything for a null or empty path; otherwise the
            // return is false if any item raised an error, whether that error was ignored or
            // caused an abort.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(dest))
            {
                return false;
            }

            WindowsDiskFolder sourceFolder = new WindowsDiskFolder(source);
            WindowsDiskFolder destFolder = new WindowsDiskFolder(dest);

            bool ret = true;

            FileSystemEvents moveFilesEvents = new FileSystemEvents();
            moveFilesEvents.ByteProgression += (object s, ByteProgressionEventArgs e) =>
            {
                // Reports the percentage across all bytes of the move, not per file.
                reportProgressCallback?.Invoke(e.AllFilesBytes.Percent);

            };
            moveFilesEvents.ItemException += (object s, ItemExceptionEventArgs e) =>
            {
                // ret is captured by the closure, so the value returned after MoveItemsTo reflects
                // errors from any item.
                ret = false;
                if (stopWhileError)
                    e.Action = ItemExceptionAction.Abort;
                else
                    e.Action = ItemExceptionAction.Ignore;

                LogWrapper.Logger.Error("Find error in ZipCompress.MoveFilesWithProgress the detail is "
                    + e.Exception);
            };

            sourceFolder.MoveItemsTo(moveFilesEvents, "MoveFiles", destFolder, true, true);
            return ret;
        }

        // Zip single file.
        public int ZipSingleFile(string zipName, string filePath, string prefixDir = null)
        {

            if (!File.Exists(filePath))
            {
                LogWrapper.Logger.Info(logPrefix + "Can't find file " + filePath);
                return -1;
            }

            LogWrapper.Logger.Debug("Zip file path: " + filePath);

            // TrimEnd followed by one backslash turns both "logs\\" and "logs" into "logs\"; an
            // empty string becomes a lone backslash and still takes the prefixed branch below.
            if (prefixDir != null)
            {
                this.dirPrefix = prefixDir.TrimEnd('\\') + "\\";
            }
            else
            {
                this.dirPrefix = string.Empty;
            }

            try
            {
                ZipArchive archive = this.getZipArchiveFile(zipName);
                WindowsDiskFile df = new WindowsDiskFile(filePath);
                if (string.IsNullOrEmpty(this.dirPrefix))
                {
                    df.CopyTo(archive, true);
                }
                else
                {
                    AbstractFolder prefixFolder = archive.GetFolder(dirPrefix);
                    df.CopyTo(prefixFolder, true);
                }
            }
            catch (FileSystemInternalException ex)
            {
                // Library I/O failures are mapped by handleIOException, which is where a full disk
                // becomes -2.
                return this.handleIOException(ex);
            }
            catch (System.Exception ex)
            {
                return this.handelGenernalException(ex);
            }

            return 0;
        }

        public int ZipFolder(string zipName, string folderPath, string prefixDir = null)
        {
            if (!Directory.Exists(folderPath))
            {
                LogWrapper.Logger.Info(logPrefix + " can't find dirctory " + folderPath);
                return -1;
            }

            // Keeps the parent path with its trailing backslash: C:\data\logs\ trims to
            // C:\data\logs, whose last backslash is at index 7, so Substring(0, 8) gives C:\data\;
            // a path without any backslash gives an empty string.
            this.rootPrefix = folderPath.TrimEnd('\\');

            int index = this.rootPrefix.LastIndexOf('\\');
            this.rootPrefix = this.rootPrefix.Substring(0, index + 1);

            if (prefixDir != null)
            {
                this.dirPrefix = prefixDir.TrimEnd('\\') + "\\";
            }
            else
            {
                dirPrefix = string.Empty;
            }

            try
            {
                ZipArchive tArchive = this.getZipArchiveFile(zipName);

                // Get the files of the desired folder
                WindowsDiskFolder tSourceFolder = new WindowsDiskFolder(folderPath);

                if (string.IsNullOrEmpty(dirPrefix))
                { // do not need to add prefix into the zip file
                    // Copies the items inside folderPath rather than the folder itself.
                    tSourceFolder.CopyItemsTo(tArchive, true, true);
                }
                else
                { // add prefix into zip file
                    AbstractFolder prefixFolder = tArchive.GetFolder(dirPrefix);
                    tSourceFolder.CopyItemsTo(prefixFolder, true, true);
                }
            }
            catch (FileSystemInternalException ex)
            {
                return this.handleIOException(ex);
            }
            catch (System.Exception ex)
            {
                return this.handelGenernalException(ex);
            }

            return 0;
        }

        public void ZipMultipleFiles(string zipName, IEnumerable<string> zipFiles, Int64 splitSize = 0,
            Action<string, Int64, bool, int> saveItemProgressCallBack = null,
            Func<string, string, Int64, bool> saveBytesProgressCallBack = null,
            Func<string, Int64, Exception, ZipItemErrorAction> saveItemErrorCallBack = null)
        {
            // Missing paths and directories in zipFiles are skipped; when none remain nothing is
            // copied, but this call has already created the zip file if it did not exist. A
            // splitSize above 0 turns on splitting.
            ZipArchive archive = this.getZipArchiveFile(zipName, splitSize);

            IEnumerable<WindowsDiskFile> zipFileList = createZipFileList(zipFiles);

            if (zipFileList != null && zipFileList.LongCount() > 0)
            {
                Int64 totalBytes = zipFileList.Sum(f => f.Size);
                int processedFiles = 0;

                ZipEvents zipEvents = new ZipEvents();

                zipEvents.ByteProgression += (object s, ByteProgressionEventArgs e) =>
                {
                    // When the bytes callback returns true, the handler throws
                    // ApplicationException from inside itself.
                    bool cancel = saveBytesProgressCallBack?.Invoke(zipName, e.CurrentItem.FullName, e.CurrentFileBytes.Processed) ?? false;
                    if (cancel)
                    {
                        throw new System.ApplicationException("User cancelled extraction");
                    }
                };

                zipEvents.ItemProgression += (object s, ItemProgressionEventArgs e) =>
                {
                    bool fileFinished = false;
                    // fileFinished follows the overall item percentage, so it is true only when
                    // AllItems reaches 100, and each such event increments processedFiles.
                    if (e.AllItems.Percent == 100)
                    {
                        fileFinished = true;
                        processedFiles++;
                    }

                    // Folders and other non-file items are reported with size 0.
                    if(e.CurrentItem is AbstractFile currentFile)
                    {
                        saveItemProgressCallBack?.Invoke(currentFile.FullName, currentFile.Size, fileFinished, processedFiles);
                    }
                    else
                    {
                        saveItemProgressCallBack?.Invoke(e.CurrentItem.FullName, 0, fileFinished, processedFiles);
                    }
                };

                zipEvents.ItemException += (object s, ItemExceptionEventArgs e) =>
                {
                    var currentFile = e.CurrentItem as AbstractFile;
                    // Without an error callback the item is ignored and zipping continues.
                    ZipItemErrorAction action = ZipItemErrorAction.Ignore;

                    if (currentFile == null)
                    {
                        action = saveItemErrorCallBack?.Invoke(e.CurrentItem.FullName, 0, e.Exception) ?? ZipItemErrorAction.Ignore;
                    }
                    else
                    {
                        action = saveItemErrorCallBack?.Invoke(e.CurrentItem.FullName, currentFile.Size, e.Exception) ?? ZipItemErrorAction.Ignore;
                    }

                    var innerException = getInnerException(e.Exception);
                    // When the innermost exception of the chain is an IOException, Abort is forced
                    // and overrides the callback's choice.
                    if (innerException != null && innerException is IOException)
                    {
                        action = ZipItemErrorAction.Abort;
                        LogWrapper.Logger.Fatal("Deteced IO exception with message " + innerException.Message
                            + " when saving item " + e.CurrentItem.FullName + " and force to abort the zip process!");
                    }

                    switch (action)
                    {
                        case ZipItemErrorAction.Abort:
                            e.Action = ItemExceptionAction.Abort;
                            break;
                        case ZipItemErrorAction.Retry:
                            e.Action = ItemExceptionAction.Retry;
                            break;

                        case ZipItemErrorAction.Ignore:
                        // Any value other than Abort or Retry maps to Ignore.
                        default:
                            e.Action = ItemExceptionAction.Ignore;
                            break;
                    }
                };


                // AutoBatchUpdate groups the copies so the archive is committed once when the
                // block ends, not after every file.
                using (new AutoBatchUpdate(archive))
                {
                    foreach (WindowsDiskFile df in zipFileList)
                    {
                        // [abbr_win_part_name]:\path\to\folder\file.ext
                        AbstractFolder dirFolder = archive.GetFolder(Path.GetDirectoryName(df.FullName).Replace(":", ""));

                        // Each file is stored under its source directory with the colon dropped,
                        // so C:\logs\app\a.txt goes into folder C\logs\app of the archive.
                        df.CopyTo(zipEvents, "zipping", dirFolder, true);
                    }
                }

            }
        }

        public Int64 GetSplitZipPartsCount(string splitZipFile)
        {
            // Throws for a blank name and returns 0 when the file does not exist; otherwise counts
            // sibling files that share the base name and whose remaining suffix is .zip or .z plus
            // digits, ignoring case.
            if (string.IsNullOrWhiteSpace(splitZipFile))
            {
                LogWrapper.Logger.Error("Split zip archive file name cannot be null or whitespace.");
                throw new ArgumentException(nameof(splitZipFile));
            }

            if (!(new WindowsDiskFile(splitZipFile)).Exists)
            {
                return 0;
            }

            string archiveFileName = Path.GetFileNameWithoutExtension(splitZipFile);
            // For D:\out\backup.zip beside backup.z01, backup.z02 and backup.txt, the search finds
            // four files with suffixes .zip, .z01, .z02 and .txt, and the count is 3.
            return
            (
                // Get all files in file.ext directory.
                Directory.GetFiles(Path.GetDirectoryName(splitZipFile), archiveFileName + ".*", SearchOption.TopDirectoryOnly)
                // Filter file for files that has an appropriate naming pattern for split zip archives.
                .LongCount(f =>
                {
                    // [filename].[ext]
                    string fExtension = Path.GetFileName(f)?.Substring(archiveFileName.Length);
                    // A file named exactly the base name leaves an empty suffix and is not
                    // counted.
                    if (string.IsNullOrWhiteSpace(fExtension))
                    {
                        return false;
                    }

                    // ext can be:
                    // * zip
                    // * z[0-9]+ e.g. z01, z02, z[...], z99
                    return new Regex(@"^\.(zip|(z[0-9]+))$", RegexOptions.IgnoreCase).IsMatch(fExtension);
                })
            );
        }

        public void ExtractZipFile(string zipFilePath, string extractPath, bool overWriteExistingFiles, string password = null)
        {
            // Without a password every entry is extracted; with one, the password is passed only
            // when at least one entry is encrypted, so it is ignored for an unencrypted archive.
            if (string.IsNullOrEmpty(password))
            {
                Xceed.Zip.QuickZip.Unzip(zipFilePath, extractPath, overWriteExistingFiles, true, true, "*");
            }
            else
            {
                if (Xceed.Zip.QuickZip.GetZipContents(zipFilePath, "*").Any(zipItem => zipItem.Encrypted == true))
                {
                    Xceed.Zip.QuickZip.Unzip(zipFilePath, extractPath, password, overWriteExistingFiles, true, true, "*");
                }
                else
                {
                    Xceed.Zip.QuickZip.Unzip(zipFilePath, extractPath, overWriteExistingFiles, true, true, "*");
                }
            }
        }

        /// <summary>
        /// Get the last exception in the inner exceptions
        /// </summary>
        /// <param name="exp">the first exception</param>
        /// <returns></returns>
        private System.Exception getInnerException(System.Exception exp)
        {
            System.Exception ret = null;
            System.Exception innerException = exp;

            // For a chain A, B, C the loop ends with ret set to C; a null argument returns null.
            while (innerException != null)
            {
                ret = innerException;
                innerException = innerException.InnerException;
            }

            return ret;
        }

        private int handelGenernalException(Exception ex)
        {
            // Logs the whole exception text and returns its HResult as the result code.
            LogWrapper.Logger.Error(logPrefix + ex);
            return ex.HResult;
        }

        private int handleIOException(FileSystemInternalException fie)
        {
            // Prefers the inner exception's HResult when there is one, and falls back to the
            // wrapper's own.
            if (fie.InnerException != null)
            {
                IOException ioe = fie.InnerException as IOException;
                if (ioe != null && ioe.HResult != 0)
                {
                    LogWrapper.Logger.Error(logPrefix + ioe.Message);
                    // The low 16 bits of an HRESULT built from a Win32 error hold that error, so
                    // 0x80070070 gives 112 and the method returns -2.
                    int error = ioe.HResult & 0xFFFF;
                    if (error == 39 || error == 112)
                    {// 39:ERROR_HANDLE_DISK_FULL/112:ERROR_DISK_FULL
                        return -2;
                    }
                    else
                    {
                        return ioe.HResult;
                    }
                }
                else
                {
                    return fie.InnerException.HResult;
                }
            }

            return fie.HResult;
        }

        private IEnumerable<WindowsDiskFile> createZipFileList(IEnumerable<string> zipFileList)
        {
            List<WindowsDiskFile> fileFolderToBeZip = null;

            // Returns null for a null or empty input, and otherwise a list, possibly empty, of the
            // entries that are existing files.
            if (zipFileList != null && (zipFileList.LongCount() > 0))
            {
                //Add to the zipFileList
                fileFolderToBeZip = new List<WindowsDiskFile>();

                foreach (string filePath in zipFileList)
                {
                    //It is not a directory
                    if (File.Exists(filePath))
                    {
                        fileFolderToBeZip.Add(new WindowsDiskFile(filePath));
                    }
                }
            }

            return fileFolderToBeZip;
        }

        private ZipArchive getZipArchiveFile(string zipFilePath, Int64 splitSize = 0)
        {
            WindowsDiskFile outFile = new WindowsDiskFile(zipFilePath);

            // A missing zip file is created empty before ZipArchive wraps it; an existing one is
            // opened as it is.
            if (!outFile.Exists)
            {
                LogWrapper.Logger.Info("Creating a new zip file \"" + zipFilePath + "\"...");
                outFile.Create();

            }
            else
            {
                LogWrapper.Logger.Info("Updating or extract existing zip file \"" + zipFilePath + "\"...");
            }

            var archive = new ZipArchive(outFile);
            // Store the file times
            archive.ExtraHeaders = ExtraHeaders.FileTimes;

            // set split size
            if(splitSize > 0)
            {
                // Parts use the Z naming format; GetSplitZipPartsCount counts parts by their .zip
                // and .z-digit suffixes.
                archive.SplitSize = splitSize;
                archive.SplitNameFormat = SplitNameFormat.Z;
            }

            // Directory.Exists returns false for a null or missing TempPath, which leaves the
            // default temp folder in place.
            if (Directory.Exists(TempPath))
            {
                archive.TempFolder = new WindowsDiskFolder(TempPath);
            }

            return archive;
        }
    }
}
