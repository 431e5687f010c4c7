using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorviNor;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    /// <summary>
    /// Each test builds a fresh tree: a.txt holding "hello" at the root and sub/b.txt holding
    /// "world".
    /// </summary>
    public sealed class ManifestTests : IDisposable
    {
        // MD5 of "hello" and of "world", lowercase hex.
        private const string Md5Hello = "5d41402abc4b2a76b9719d911017c592";
        private const string Md5World = "7d793037a0760186574b0282f2f435e7";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "man-" + Guid.NewGuid().ToString("N"));

        public ManifestTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(_root, "sub", "b.txt"), "world");
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Maps each target_path to its md5. ToDictionary throws on a duplicate path, so a listed
        /// duplicate fails the test.
        /// </summary>
        private static Dictionary<string, string> Read(string manifest) =>
            XDocument.Load(manifest).Root.Elements("filenode")
                .ToDictionary(n => (string)n.Element("target_path"), n => (string)n.Element("md5"));

        /// <summary>
        /// Relative paths start with a separator. For example, Rel("sub", "b.txt") gives
        /// "\sub\b.txt" on Windows.
        /// </summary>
        private static string Rel(params string[] parts) => Path.DirectorySeparatorChar + Path.Combine(parts);

        [Fact]
        public void FolderManifest_ListsEveryFileWithRelativePathAndMd5()
        {
            var dumper = new ManifestDumper();
            // Passing the root as the prefix strips it from each path, leaving root-relative
            // paths.
            dumper.gen_filenode_by_path(_root, _root);
            // The manifest is written after the files are collected, so it never lists itself;
            // "out" does not exist yet.
            string manifest = Path.Combine(_root, "out", "m.xml");
            dumper.dump(manifest);

            var nodes = Read(manifest);

            Assert.Equal(2, nodes.Count);
            Assert.Equal(Md5Hello, nodes[Rel("a.txt")]);
            Assert.Equal(Md5World, nodes[Rel("sub", "b.txt")]);
        }

        [Fact]
        public void FolderManifest_SkipsIgnoredPaths_AndKeepsFullPathsWithoutPrefix()
        {
            var dumper = new ManifestDumper();
            // The ignored path is given in capitals, so this also shows that matching ignores
            // case; all of sub is skipped.
            dumper.gen_filenode_by_path(_root, _root, new List<string> { Rel("SUB") });
            var prefixed = new ManifestDumper();
            // Without a prefix, target paths stay absolute.
            prefixed.gen_filenode_by_path(Path.Combine(_root, "sub"));
            string m1 = Path.Combine(_root, "m1.xml"), m2 = Path.Combine(_root, "m2.xml");
            dumper.dump(m1);
            prefixed.dump(m2);

            Assert.Equal(new[] { Rel("a.txt") }, Read(m1).Keys);
            Assert.Equal(new[] { Path.Combine(_root, "sub", "b.txt") }, Read(m2).Keys);
        }

        [Fact]
        public void FileListManifest_TakesNamedFilesAndStarFolders_SkippingMissingOnes()
        {
            var dumper = new ManifestDumper();
            // "" stands for the root folder and "*" for every file in a folder. The missing
            // gone.txt and nodir are skipped without error.
            dumper.gen_filenode_by_Files(_root, new Dictionary<string, List<string>>
            {
                { "", new List<string> { "a.txt", "gone.txt" } },
                { "sub", new List<string> { "*" } },
                { "nodir", new List<string> { "*" } },
            });
            string manifest = Path.Combine(_root, "m.xml");
            dumper.dump(manifest);

            var nodes = Read(manifest);

            Assert.Equal(2, nodes.Count);
            Assert.Equal(Md5Hello, nodes[Rel("a.txt")]);
            Assert.Equal(Md5World, nodes[Rel("sub", "b.txt")]);
        }

        [Fact]
        public void FileListManifest_WithNoFolders_DumpsAnEmptyManifest()
        {
            var dumper = new ManifestDumper();
            dumper.gen_filenode_by_Files(_root, new Dictionary<string, List<string>>());
            string manifest = Path.Combine(_root, "m.xml");
            dumper.dump(manifest);

            Assert.Empty(Read(manifest));
        }

        [Fact]
        public void SupportAndEspForms_WriteTheirManifestsToTheLocalManifestFolder()
        {
            string esp = Path.Combine(_root, "esp");
            string torritix = Path.Combine(esp, "EFI\\Torritix");
            Directory.CreateDirectory(torritix);
            File.WriteAllText(Path.Combine(torritix, "boot.efi"), "hello");
            File.WriteAllText(Path.Combine(esp, "other.efi"), "world");
            // These manifests go to a shared local folder outside _root, so the test removes them
            // itself.
            string espManifest = MainOSContents.GetPartLocalManPath("ESP");
            string dspManifest = MainOSContents.GetPartLocalManPath("DELLSUPPORT");
            string folder = Path.GetDirectoryName(espManifest);
            // Remembered so that cleanup deletes the folder only if this test created it and left
            // it empty.
            bool folderExisted = Directory.Exists(folder);
            try
            {
                ManifestDumper.dump_esp(esp);
                ManifestDumper.dump_dellsupport(Path.Combine(_root, "sub"));

                var espNodes = Read(espManifest);
                // Only files below EFI\Torritix are listed; other.efi at the ESP root is left out.
                Assert.Equal(Md5Hello, Assert.Single(espNodes).Value);
                Assert.EndsWith("boot.efi", espNodes.Keys.Single());
                // The support form strips the given folder, so b.txt appears root-relative.
                Assert.Equal(Md5World, Read(dspManifest)[Rel("b.txt")]);
            }
            finally
            {
                File.Delete(espManifest);
                File.Delete(dspManifest);
                if (!folderExisted && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
        }
    }
}
