using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviNor;
using Evrivex.Network;
using SoltaDor;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    public class MiscJobsTests
    {
        [Fact]
        public void PartitionInfoMng_KeepsDriveRootsOfTheMountablePartitionsOnly()
        {
            // Roots are set by position, and "?" marks an unmounted slot. Per the assertions
            // below, ESP is the second slot and Image the third.
            PartitionInfoMng.SetDriveRootPaths(new[] { "D:\\", "S:\\", "?", "H:\\", "M:\\", "C:\\", "R:\\", "U:\\" });
            try
            {
                // Image may take a new mounted root; OS may not. A blank root is refused even for
                // ESP.
                Assert.True(PartitionInfoMng.SetMountedDriveRoot(PartitionType.Image, "I:\\"));
                Assert.False(PartitionInfoMng.SetMountedDriveRoot(PartitionType.OS, "X:\\"));
                Assert.False(PartitionInfoMng.SetMountedDriveRoot(PartitionType.ESP, " "));

                Assert.Equal("S:\\", PartitionInfoMng.GetMountedDriveRoot(PartitionType.ESP));
                Assert.Equal("I:\\", PartitionInfoMng.GetMountedDriveRoot(PartitionType.Image));
                // Each root is preceded by a space, and the Image slot now shows I:\ instead of
                // H:\ set above.
                Assert.Equal(" D:\\ S:\\ I:\\ H:\\ M:\\ C:\\ R:\\ U:\\", PartitionInfoMng.CombineDriveRootPathStrs());
            }
            finally
            {
                // The roots are static state shared by all tests. Resetting every slot to "?"
                // keeps these drives from leaking into later tests.
                PartitionInfoMng.SetDriveRootPaths(new[] { "?", "?", "?", "?", "?", "?", "?", "?" });
            }
            // An unmounted "?" slot reads back as null.
            Assert.Null(PartitionInfoMng.GetMountedDriveRoot(PartitionType.Image));
        }

        [Fact]
        public void PartitionInfoMng_SetDriveRootPaths_KeepsTheRootsWhenGivenNone()
        {
            // Neither a null nor an empty array changes the stored roots, and neither throws.
            PartitionInfoMng.SetDriveRootPaths(null);
            PartitionInfoMng.SetDriveRootPaths(new string[0]);

            Assert.Null(PartitionInfoMng.GetMountedDriveRoot(PartitionType.Image));
        }

        [Fact]
        public void MailboxLocalFilePath_IsGivenWhenTheSupportPartitionHoldsTheIdFile()
        {
            string root = Path.Combine(Path.GetTempPath(), "MiscJobsTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // Any existing folder can serve as the support partition root.
                Assert.True(PartitionInfoMng.SetMountedDriveRoot(PartitionType.TorritixSupport, root));
                // Without the ID file there is no mailbox path.
                Assert.Null(SharedConstantsWinRE.GetMailboxLocalFilePath());

                Directory.CreateDirectory(Path.Combine(root, "data", "mailbox"));
                // Only the exact file name matters; the file is empty.
                File.WriteAllText(Path.Combine(root, @"data\mailbox\IDFile12329I87yh6uiuy12jh4bfdsf#sshet2hdppofa-fmngJjddcv---"), string.Empty);
                Assert.Equal(Path.Combine(root, @"data\mailbox\mailbox.data"), SharedConstantsWinRE.GetMailboxLocalFilePath());
            }
            finally
            {
                // Puts the static support root back to unmounted for other tests.
                PartitionInfoMng.SetMountedDriveRoot(PartitionType.TorritixSupport, "?");
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void PartitionInfoMng_MapsVolumeLabelsAndPartitionTypes()
        {
            Assert.Equal("DELLSUPPORT", PartitionInfoMng.GetVolumeLabel(PartitionType.HDDTorritixSupport));
            Assert.Equal("Image", PartitionInfoMng.GetVolumeLabel(PartitionType.Image));
            // OS maps to the same label as ESP.
            Assert.Equal("ESP", PartitionInfoMng.GetVolumeLabel(PartitionType.OS));

            Assert.Equal(PartitionType.TorritixSupport, PartitionInfoMng.GetPartitionType("DELLSUPPORT"));
            Assert.Equal(PartitionType.WinreTools, PartitionInfoMng.GetPartitionType("WINRETOOLS"));
            Assert.Equal(PartitionType.MSR, PartitionInfoMng.GetPartitionType("MSR"));
            // Label lookup is case-sensitive, so lowercase "esp" is Unknown.
            Assert.Equal(PartitionType.Unknown, PartitionInfoMng.GetPartitionType("esp"));
        }

        [Fact]
        public void AccountConstants_SplitDomainUserAndRecogniseTheLocalDomain()
        {
            // ".\" stands for the local machine, so the given machine name becomes the domain.
            Assert.True(AccountConstants.GetUnifiedUserName(@".\alice", "PC-01", out string domain, out string user));
            Assert.Equal("PC-01", domain);
            Assert.Equal("alice", user);
            Assert.True(AccountConstants.GetUnifiedUserName(@"CORP\bob", "PC-01", out domain, out user));
            Assert.Equal("CORP", domain);

            Assert.True(AccountConstants.IsLocalDomain("PC-01", "."));
            // Comparison with the machine name ignores case. A blank machine name is never local,
            // even for ".".
            Assert.True(AccountConstants.IsLocalDomain("PC-01", "pc-01"));
            Assert.False(AccountConstants.IsLocalDomain("PC-01", "CORP"));
            Assert.False(AccountConstants.IsLocalDomain(" ", "."));
        }

        [Fact]
        public void AccountConstants_RejectNamesWithoutExactlyOneBackslash()
        {
            // Without exactly one backslash the call fails and both outputs are null.
            Assert.False(AccountConstants.GetUnifiedUserName("alice", "PC-01", out string domain, out string user));
            Assert.Null(domain);
            Assert.Null(user);
            Assert.False(AccountConstants.GetUnifiedUserName(@"A\B\alice", "PC-01", out _, out _));
        }

        [Fact]
        public void NetworkChanges_CanBeSubscribedAndUnsubscribed()
        {
            NetworkAddressChangedEventHandler address = (s, e) => { };
            NetworkAvailabilityChangedEventHandler availability = (s, e) => { };

            // Only checks that subscribing and unsubscribing do not throw.
            AddressChanged.Subscribe(address);
            AvailabilityChanged.Subscribe(availability);
            AddressChanged.Unsubscribe(address);
            AvailabilityChanged.Unsubscribe(availability);
        }

        /// <summary>
        /// Records each call so the test can check call order and the cultures requested.
        /// </summary>
        private sealed class Window : ICapturableWindow
        {
            public readonly List<string> Calls = new List<string>();

            public bool Activate()
            {
                Calls.Add("Activate");
                return true;
            }

            public Task CaptureAllCulturesScreens(string viewName) => Record("All " + viewName);

            public Task CaptureScreensByCultures(string viewName, List<string> cultures) => Record(viewName + " " + string.Join(",", cultures));

            private Task Record(string call)
            {
                Calls.Add(call);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task ScreenCapturer_CapturesThroughTheRegisteredWindow()
        {
            var window = new Window();
            ScreenCapturer.Main.RegisterAppWindow(window);

            // Activates the window first, then captures every culture.
            await ScreenCapturer.Main.RunInUIThread("Home");
            await ScreenCapturer.Main.CaptureSpecialCultures("Scan");
            await ScreenCapturer.Main.CaptureRTLCultures("Scan");
            await ScreenCapturer.Main.CaptureEnglishUSCulture("Scan");

            // The special set covers Arabic, both Chinese variants, Greek, Hebrew and en-US, in
            // that order; the RTL set is Arabic and Hebrew.
            Assert.Equal(new[] { "Activate", "All Home", "Scan ar-AE,zh-CN,zh-TW,el-GR,he-IL,en-US", "Scan ar-AE,he-IL", "Scan en-US" }, window.Calls);
        }

        [Fact]
        public void SmbiosTableString_IsTheStringOfTheIndexGiven()
        {
            // the string set of an OEM strings structure, as it follows the formatted area
            byte[] strings = Encoding.ASCII.GetBytes("Torritix\0" + "1[5B1]@@@\0\0");
            // getBIOSTableString reads from a raw pointer, so the bytes are copied to unmanaged
            // memory and freed in finally.
            IntPtr ptr = Marshal.AllocHGlobal(strings.Length);
            try
            {
                Marshal.Copy(strings, 0, ptr, strings.Length);
                // The index is 1-based: 1 gives the first string of the set.
                Assert.Equal("Torritix", SMbios_utils.getBIOSTableString(ptr, 1));
                Assert.Equal("1[5B1]@@@", SMbios_utils.getBIOSTableString(ptr, 2));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Public with a parameterless constructor so Singleton&lt;T&gt; can build it. Made counts
        /// how many instances were ever constructed.
        /// </summary>
        public class Counter : Singleton<Counter>
        {
            public static int Made;

            public Counter() => Interlocked.Increment(ref Made);
        }

        [Fact]
        public void Singleton_GivesOneInstanceAcrossThreads()
        {
            Counter[] seen = new Counter[32];
            // 32 concurrent first reads check that only one instance is constructed under
            // contention. This relies on no other test touching Counter.
            Parallel.For(0, seen.Length, i => seen[i] = Counter.Instance);

            Assert.All(seen, c => Assert.Same(seen[0], c));
            Assert.Equal(1, Counter.Made);
            Assert.Same(SingletonBase.Instance, SingletonBase.Instance);
        }

        [Fact]
        public void Constants_BrandNamesAndPerUserPaths()
        {
            // The brand depends on the machine, so expected names are derived from it rather than
            // fixed.
            string brand = Utils.IsCyberel() ? MainOSContents.CYBEREL_BRAND : MainOSContents.TORRITIX_BRAND;

            Assert.Equal(brand, MainOSContents.Brand);
            Assert.Equal(brand + " SupportAssist Remediation Service", MainOSContents.WinServiceName);
            Assert.Equal(brand + " Update for Windows 10", MainOSContents.DUUpdateForWin10Name);
            Assert.StartsWith(MainOSContents.ExcaliburDataFolder, MainOSContents.GetPartLocalManPath("ESP"));
            Assert.EndsWith("ESP.xml", MainOSContents.GetPartLocalManPath("ESP"));
            Assert.Equal(Path.Combine("home", "Torritix", "SARemediation", "Profile"), OSProfilePathInfo.GetLocalProfileFolderPerUser("home"));
            // A blank user folder gives an empty string, not a path.
            Assert.Equal(string.Empty, OSProfilePathInfo.GetLocalProfileFolderPerUser(" "));
            Assert.True(WindowsLibraryName.IsStandardLibrary("Downloads"));
            Assert.False(WindowsLibraryName.IsStandardLibrary(WindowsLibraryName.Other));
        }

        [Fact]
        public void InnerUtils_ComparesIgnoringCaseAndListsItems()
        {
            Assert.True(InnerUtils.isStringEqualIgoreCase("ESP", "esp"));
            // Two nulls count as equal; a null and a string do not.
            Assert.True(InnerUtils.isStringEqualIgoreCase(null, null));
            Assert.False(InnerUtils.isStringEqualIgoreCase(null, "esp"));
            // Every item, the last included, is followed by ", ".
            Assert.Equal("{a, b, }", InnerUtils.List2Str(new List<string> { "a", "b" }));
            Assert.Equal("{}", InnerUtils.List2Str(new List<int>()));
            // A null list gives null, not "{}".
            Assert.Null(InnerUtils.List2Str<int>(null));
        }

        [Fact]
        public void DistinctNameComparer_KeepsOneAppPerName()
        {
            var apps = new[] { new WinApp { Name = "A", Version = "1" }, new WinApp { Name = "A", Version = "2" }, new WinApp { Name = "B" } };

            // Distinct keeps the first app of each name: A with version 1, then B with no version.
            Assert.Equal(new[] { "1", null }, apps.Distinct(new DistinctNameComparer()).Select(a => a.Version));
        }
    }
}
