using System;
using System.IO;
using System.Xml.Linq;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    public class AppSessionTests : IDisposable
    {
        /// <summary>
        /// The session folder isn't made here. Tests that need it before a manager runs make it
        /// themselves.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "AppSessionTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _session;
        private readonly string _file;
        // The manager's default session folder lies under the common application data: remove it if a test made it.
        private static readonly string CommonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "OS Recovery Tool");
        /// <summary>
        /// Noted at construction, so Dispose removes the common folder only when this test made it.
        /// </summary>
        private readonly bool _commonFolderExisted = Directory.Exists(CommonFolder);

        public AppSessionTests()
        {
            _session = Path.Combine(_dir, "session");
            _file = Path.Combine(_session, AppSessionManager.SESSION_FILE_NAME);
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir))
            {
                Directory.Delete(_dir, true);
            }
            if (!_commonFolderExisted && Directory.Exists(CommonFolder))
            {
                Directory.Delete(CommonFolder, true);
            }
        }

        private AppSessionManager Started()
        {
            var manager = new AppSessionManager();
            manager.Initialize(_session);
            return manager;
        }

        [Fact]
        public void ANewSessionId_IsSavedInTheSessionFile()
        {
            AppSessionManager manager = Started();

            // True asks for a new id: 32 hex digits, as the match below checks.
            string id = manager.GetApplicationSessionId("repair", true);
            manager.SaveSessionData();

            Assert.Matches("^[0-9a-fA-F]{32}$", id);
            XElement app = XDocument.Load(_file).Root.Element("Application");
            Assert.Equal("repair", (string)app.Attribute("Name"));
            Assert.Equal(id, (string)app.Attribute("SessionId"));
        }

        [Fact]
        public void ResetSessionId_IsReadBackByTheNextManager_AndExportCopiesTheFile()
        {
            AppSessionManager manager = Started();
            Assert.True(manager.ResetSessionId("backup", "abc"));
            // An empty id is refused.
            Assert.False(manager.ResetSessionId("backup", ""));
            // The export folder doesn't exist yet, so the export has to make it.
            string copy = Path.Combine(_dir, "export", "copy.xml");
            Assert.True(manager.ExportCurrentSessionFile(copy));
            Assert.Equal(File.ReadAllText(_file), File.ReadAllText(copy));

            var next = new AppSessionManager();
            // No Initialize here: the folder alone must be enough to read back what the first
            // manager saved.
            next.SetSessionFileFolder(_session);

            Assert.Equal("abc", next.GetApplicationSessionId("backup"));
            Assert.Null(next.GetApplicationSessionId("other"));
        }

        [Fact]
        public void CleaningUp_RemovesTheFileOrTheFolder()
        {
            AppSessionManager manager = Started();
            manager.ResetSessionId("backup", "abc");

            Assert.True(manager.ClearAppSessionFile());
            Assert.False(File.Exists(_file));
            // Once the file is gone, a second clear gives false.
            Assert.False(manager.ClearAppSessionFile());
            // Saves again so the folder holds a file when ClearSessionFiles removes the whole
            // folder.
            manager.SaveSessionData(true);
            Assert.True(manager.ClearSessionFiles());
            Assert.False(Directory.Exists(_session));

            manager = Started();
            manager.ResetSessionId("backup", "abc");
            Assert.True(manager.RemoveSessionFile());
            Assert.False(File.Exists(_file));
            // Removing the file also clears the stored path to an empty string.
            Assert.Equal(string.Empty, manager.CurrentSessionFileFullPath);
        }

        [Fact]
        public void ASessionFilePathSetOnTheManager_IsWhereSessionsAreSaved()
        {
            // Made here because no Initialize runs in this test.
            Directory.CreateDirectory(_session);
            var manager = new AppSessionManager { CurrentSessionFileFullPath = _file };

            Assert.True(manager.ResetSessionId("backup", "abc"));
            Assert.Equal("abc", (string)XDocument.Load(_file).Root.Element("Application").Attribute("SessionId"));
        }

        [Fact]
        public void ABrokenSessionFile_IsIgnoredAndReplacedOnTheNextSave()
        {
            Directory.CreateDirectory(_session);
            // Cut off in the middle of an attribute, so it can't be parsed.
            File.WriteAllText(_file, "<Applications><Application Name=");
            AppSessionManager manager = Started();

            Assert.Null(manager.GetApplicationSessionId("repair"));
            Assert.True(manager.ResetSessionId("repair", "abc"));
            Assert.Equal("abc", (string)XDocument.Load(_file).Root.Element("Application").Attribute("SessionId"));
        }
    }

    public class FileUtilsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "FileUtilsTests-" + Guid.NewGuid().ToString("N"));

        public FileUtilsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string FileWith(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void WriteAndCopyFiles_QuietlyIntoANewFolder_OrOverwritingOnlyWhenAllowed()
        {
            string source = Path.Combine(_dir, "a.txt");
            string target = FileWith("b.txt", "old");
            string missing = Path.Combine(_dir, "missing", "a.txt");
            Assert.True(FileUtils.WriteAllText(source, "new"));
            // The folder is not made for WriteAllText, so this write fails. The missing file then
            // reads as length 0.
            Assert.False(FileUtils.WriteAllText(missing, "new"));
            Assert.Equal(3, FileUtils.GetFileLength(source));
            Assert.Equal(0, FileUtils.GetFileLength(missing));

            // Unlike WriteAllText, the quiet copy makes the missing "new" folder.
            Assert.True(FileUtils.CopyFileQuietly(source, Path.Combine(_dir, "new", "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "new", "a.txt")));
            Assert.False(FileUtils.CopyFileQuietly(missing, target));
            // With these flags the existing target is not overwritten: false comes back and "old"
            // stays.
            Assert.False(FileUtils.CopyFile(source, target, true, false));
            Assert.Equal("old", File.ReadAllText(target));
            Assert.True(FileUtils.CopyFile(source, target));
            Assert.Equal("new", File.ReadAllText(target));
            Assert.True(FileUtils.CopyFile(source, target, false));
            Assert.False(FileUtils.CopyFile(missing, target));
        }

        [Fact]
        public void MoveFile_ReplacesTheTarget_AndDeleteFileQuietlyAcceptsAMissingFile()
        {
            string source = FileWith("a.txt", "moved");
            string target = FileWith("b.txt", "old");

            Assert.True(FileUtils.MoveFile(source, target));
            Assert.False(File.Exists(source));
            Assert.Equal("moved", File.ReadAllText(target));
            Assert.False(FileUtils.MoveFile(source, target));
            Assert.True(FileUtils.DeleteFileQuietly(target));
            // Deleting a file that is already gone still counts as success.
            Assert.True(FileUtils.DeleteFileQuietly(target));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void Folders_ForceCleanEmpties_DeleteNeedsRecursive_TempFolderGetsThePrefix()
        {
            string folder = Path.Combine(_dir, "work");
            string kept = FileWith(Path.Combine("work", "sub", "kept.txt"), "x");

            // Without the force flag an existing folder keeps its content. With it, at 498, the
            // folder is emptied.
            Assert.True(FileUtils.CreateDirQuietly(folder));
            Assert.True(File.Exists(kept));
            // Without recursive, a folder that isn't empty is not deleted.
            Assert.False(FileUtils.DeleteDirQuietly(folder));
            Assert.True(FileUtils.CreateDirQuietly(folder, true));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.True(FileUtils.DeleteDirQuietly(folder, true));
            Assert.False(Directory.Exists(folder));
            string temp = FileUtils.CreateTempDirectory(_dir, "osri-");
            Assert.True(Directory.Exists(temp));
            Assert.StartsWith(Path.Combine(_dir, "osri-"), temp);
            // A null base folder gives an empty string, not a path.
            Assert.Equal(string.Empty, FileUtils.CreateTempDirectory(null));
        }

        [Fact]
        public void CopyDirectory_CopiesTheTree_AndGetDirectorySizeAddsItUp()
        {
            FileWith(Path.Combine("src", "a.txt"), "12345");
            FileWith(Path.Combine("src", "sub", "b.txt"), "123");
            string copy = Path.Combine(_dir, "copy");
            string quietCopy = Path.Combine(_dir, "quiet");

            Assert.True(FileUtils.CopyDirectory(Path.Combine(_dir, "src"), copy));
            Assert.True(FileUtils.CopyDirectoryQuietly(Path.Combine(_dir, "src"), quietCopy, true));

            Assert.Equal("123", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));
            // 5 bytes in a.txt plus 3 in sub\b.txt make 8, so subfolders are counted.
            Assert.Equal(8, FileUtils.GetDirectorySize(new DirectoryInfo(copy)));
            Assert.Equal(8, FileUtils.GetDirectorySize(new DirectoryInfo(quietCopy)));
            Assert.Equal(0, FileUtils.GetDirectorySize(new DirectoryInfo(Path.Combine(_dir, "missing"))));
            Assert.False(FileUtils.CopyDirectory(Path.Combine(_dir, "missing"), copy));
            Assert.False(FileUtils.CopyDirectoryQuietly(Path.Combine(_dir, "missing"), quietCopy));
        }

        [Fact]
        public void CopyDirectory_CopiesTheRest_ButFailsWhenAFileDeepDownFailsToCopy()
        {
            FileWith(Path.Combine("src", "a.txt"), "1");
            FileWith(Path.Combine("src", "sub", "b.txt"), "2");
            // A folder named b.txt blocks the copy of that file. The rest is still copied, but the
            // whole call reports failure.
            Directory.CreateDirectory(Path.Combine(_dir, "copy", "sub", "b.txt"));

            Assert.False(FileUtils.CopyDirectory(Path.Combine(_dir, "src"), Path.Combine(_dir, "copy")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(_dir, "copy", "a.txt")));
        }

        [Fact]
        public void AppendFileNumberIfExists_CountsOnFromTheNumberInTheName()
        {
            string report = FileWith("report.pdf", "x");
            string fresh = Path.Combine(_dir, "fresh.pdf");

            Assert.Equal(fresh, FileUtils.AppendFileNumberIfExists(fresh));
            Assert.Equal(Path.Combine(_dir, "report (1).pdf"), FileUtils.AppendFileNumberIfExists(report));
            string numbered = FileWith("report (1).pdf", "x");
            // The number already in the name is counted on, so "report (1)" becomes "report (2)",
            // not "report (1) (1)".
            Assert.Equal(Path.Combine(_dir, "report (2).pdf"), FileUtils.AppendFileNumberIfExists(numbered));
        }

        [Fact]
        public void PathNameAndSizeRules()
        {
            // A relative name resolves against the current directory.
            Assert.Equal(Path.Combine(Environment.CurrentDirectory, "a.txt"), FileUtils.GetValidFullPath("a.txt"));
            Assert.Equal(string.Empty, FileUtils.GetValidFullPath(null));
            Assert.Equal(Path.Combine(_dir, "log_old.txt"), FileUtils.AddSuffix(Path.Combine(_dir, "log.txt"), "_old"));
            Assert.Equal(string.Empty, FileUtils.AddSuffix("log.txt", null));
            Assert.True(FileUtils.IsValidFileName("report.pdf"));
            Assert.False(FileUtils.IsValidFileName("a/b.pdf"));
            Assert.False(FileUtils.IsValidFileName(" "));
            Assert.Equal(FileAttributes.Hidden | FileAttributes.System | FileAttributes.IntegrityStream,
                FileUtils.SetFileAttributes(Path.Combine(_dir, "missing"), FileAttributes.Normal));
            Assert.Equal("512B", FileUtils.GetFileSizeDisplayName(512));
            // 1536 is 1.5 × 1024. The expected text is built with the same format, so the decimal
            // separator follows the current culture.
            Assert.Equal(1.5f.ToString("#.##") + "KB", FileUtils.GetFileSizeDisplayName(1536));
            // 3L << 30 is exactly 3 × 2^30, so no fraction is shown.
            Assert.Equal("3GB", FileUtils.GetFileSizeDisplayName(3L << 30));
        }
    }

    public class MainOSPartitionTests
    {
        [Fact]
        public void ProgramFilesPaths_AreMainOSFilesAndMapToTheLocalFolder()
        {
            // Windows sets ProgramW6432; give it the same form here before the class reads it.
            if (Environment.GetEnvironmentVariable("ProgramW6432") == null)
            {
                Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "Program Files"));
            }
            string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
            string target = Path.Combine("Program Files", "Torritix", "bin", "app.exe");

            Assert.True(MainOSPartition.IsVaildMainOSFile(target));
            Assert.False(MainOSPartition.IsVaildMainOSFile(Path.Combine("Windows", "notepad.exe")));
            // A "Program Files" path maps onto the folder that ProgramW6432 names.
            Assert.Equal(Path.Combine(programFiles, "Torritix", "bin", "app.exe"), MainOSPartition.GetLocalFullPath(target));
        }
    }
}
