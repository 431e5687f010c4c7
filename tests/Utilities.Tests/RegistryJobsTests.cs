using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SoltaDor;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    // Notes the keys of the tests' HKLM paths that are missing, and removes them after the tests if they are empty.
    public sealed class HklmPaths : IDisposable
    {
        private readonly List<string> _missing = new List<string>();

        public HklmPaths()
        {
            string[] paths = { @"SOFTWARE\UtilitiesTests", @"SOFTWARE\TORRITIX\SARemediation\SOS", @"SOFTWARE\TORRITIX\SARemediation\Common\Debug",
                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SYSTEM\CurrentControlSet\Control" };
            using (RegistryKey hklm = RegistryJobsTests.Hklm())
            {
                // Expands each path into all its prefixes, so "SOFTWARE\UtilitiesTests" gives
                // "SOFTWARE" and "SOFTWARE\UtilitiesTests". Distinct drops shared prefixes such as
                // "SOFTWARE". Every level is checked so that a missing parent is noted, not only
                // the leaf.
                foreach (string sub in paths.SelectMany(p => p.Split('\\').Select((_, i) => string.Join("\\", p.Split('\\').Take(i + 1)))).Distinct())
                {
                    using (RegistryKey key = hklm.OpenSubKey(sub))
                    {
                        if (key == null)
                        {
                            _missing.Add(sub);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            using (RegistryKey hklm = RegistryJobsTests.Hklm())
            {
                // Longest first, because a child path is always longer than its parent. Children
                // go before their parents, so a parent is empty by the time its turn comes.
                foreach (string sub in _missing.OrderByDescending(s => s.Length))
                {
                    using (RegistryKey key = hklm.OpenSubKey(sub))
                    {
                        // Keys that are already gone are passed over, and so are keys that now
                        // hold anything, since something else wrote there. Only empty keys are
                        // removed.
                        if (key == null || key.SubKeyCount > 0 || key.ValueCount > 0)
                        {
                            continue;
                        }
                    }
                    // Runs after the handle above is closed. False keeps a key removed in the
                    // meantime from throwing.
                    hklm.DeleteSubKey(sub, false);
                }
            }
        }
    }

    // All HKLM work in one class, so that its tests run one after another.
    public sealed class RegistryJobsTests : IClassFixture<HklmPaths>, IDisposable
    {
        private const string SosKey = @"SOFTWARE\TORRITIX\SARemediation\SOS";
        private const string Publisher = "Test Publisher";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own key. "N" gives 32
        /// hex digits with no hyphens.
        /// </summary>
        private readonly string _testKey = @"SOFTWARE\UtilitiesTests\" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// A unique name keeps the uninstall entry from matching a program that is really
        /// installed.
        /// </summary>
        private readonly string _app = "Test App " + Guid.NewGuid().ToString("N");
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Every open goes through here, so the tests' writes, reads and removals all use the same
        /// registry view.
        /// </summary>
        internal static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

        private string AppKey => @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + _app;

        /// <summary>
        /// In release builds the switches are expected to be ignored, so the default is expected.
        /// Debug(42, 7) expects 42 in a debug build and 7 in a release build.
        /// </summary>
        private static T Debug<T>(T valueRead, T defaultValue) => Utils.IsReleaseBuild() ? defaultValue : valueRead;

        // Sets a value (or only notes one the library sets, when value is null), to remove it at the end.
        private void SetValue(string path, string valueName, string value = null)
        {
            // The value is noted before anything is written, so Dispose also removes values the
            // library writes itself. A value noted twice is harmless, since DeleteValue with false
            // ignores a missing value.
            _values.Add(new KeyValuePair<string, string>(path, valueName));
            if (value != null)
            {
                using (RegistryKey hklm = Hklm())
                using (RegistryKey key = hklm.CreateSubKey(path))
                {
                    key.SetValue(valueName, value);
                }
            }
        }

        private void AddUninstallEntry(string version)
        {
            SetValue(AppKey, "DisplayName", _app);
            SetValue(AppKey, "Publisher", Publisher);
            SetValue(AppKey, "DisplayVersion", version);
        }

        // Each key is flushed before removal: Mono's registry writes pending changes later and would make the key again.
        public void Dispose()
        {
            using (RegistryKey hklm = Hklm())
            {
                foreach (var value in _values)
                {
                    // DeleteValue needs a writable handle. A key that is already missing gives
                    // null, which the calls below step over.
                    using (RegistryKey key = hklm.OpenSubKey(value.Key, true))
                    {
                        key?.DeleteValue(value.Value, false);
                        key?.Flush();
                    }
                }
                // Only these two keys are removed as whole trees. The shared keys, such as the
                // SOS, debug and Control keys, lose only the values noted above.
                foreach (string path in new[] { _testKey, AppKey })
                {
                    using (RegistryKey key = hklm.OpenSubKey(path, true))
                    {
                        key?.Flush();
                    }
                    hklm.DeleteSubKeyTree(path, false);
                }
            }
        }

        [Fact]
        public void DebugSwitches_AreWrittenAndReadBackInDebugBuilds()
        {
            Assert.Equal(Debug(true, false), EvrivexDebugSwitcher.setKeyAsBoolean(_testKey, "flag", true));
            Assert.True(EvrivexDebugSwitcher.setKeyAsString(_testKey, "ratio", "42"));
            Assert.True(EvrivexDebugSwitcher.setKeyAsString(_testKey, "name", "staging"));

            Assert.Equal(Debug(true, false), EvrivexDebugSwitcher.getKeyAsBoolean(_testKey, "flag", false));
            Assert.Equal(Debug(42, 7), EvrivexDebugSwitcher.getKeyAsInt(_testKey, "ratio", 7));
            Assert.Equal(Debug("staging", "prod"), EvrivexDebugSwitcher.getKeyAsString(_testKey, "name", "prod"));
        }

        [Fact]
        public void DebugSwitches_GiveTheDefaultForMissingOrUnreadableValues()
        {
            // These values are written through the library in any build. The reads below expect
            // the default either way.
            EvrivexDebugSwitcher.SetDebugRegistryValue(_testKey, "notbool", "maybe", RegistryValueKind.String);
            EvrivexDebugSwitcher.SetDebugRegistryValue(_testKey, "notint", "12x", RegistryValueKind.String);
            EvrivexDebugSwitcher.SetDebugRegistryValue(_testKey, "dword", 5, RegistryValueKind.DWord);

            Assert.True(EvrivexDebugSwitcher.getKeyAsBoolean(_testKey, "notbool", true));
            Assert.Equal(3, EvrivexDebugSwitcher.getKeyAsInt(_testKey, "notint", 3));
            // A DWord value is not read as an int: the default 3 comes back.
            Assert.Equal(3, EvrivexDebugSwitcher.getKeyAsInt(_testKey, "dword", 3));
            Assert.Equal("d", EvrivexDebugSwitcher.getKeyAsString(_testKey, "missing", "d"));
        }

        [Fact]
        public void BackendTypes_AreReadInAnyBuild_AndTheStagingFlagOverridesTheRegistry()
        {
            // Only noted: the Set calls below write these values.
            SetValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "StagingDawsBackend");
            SetValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "InAppStage");

            Assert.True(EvrivexDebugSwitcher.SetDawsBackendType(true));
            Assert.True(EvrivexDebugSwitcher.SetInAppBackendType(true));
            Assert.True(EvrivexDebugSwitcher.GetDawsBackendType());
            Assert.True(EvrivexDebugSwitcher.IsInAppStageType());

            EvrivexDebugSwitcher.SetDawsBackendType(false);
            Assert.False(EvrivexDebugSwitcher.GetDawsBackendType());
            // This is static state. The finally resets it so that a failing assert can't leave
            // later tests on the staging flag.
            EvrivexDebugSwitcher.IsSosStagingDawsServer = true;
            try
            {
                Assert.True(EvrivexDebugSwitcher.GetDawsBackendType());
            }
            finally
            {
                EvrivexDebugSwitcher.IsSosStagingDawsServer = false;
            }
        }

        [Fact]
        public void ProgramInfo_ChecksUpdateDowngradeAndInstalledVersion()
        {
            AddUninstallEntry("2.0.0");

            // With 2.0.0 installed, only a newer version needs an update. An entry from a
            // different publisher doesn't stop the update, even for the older 1.0.0.
            Assert.True(new ProgramInfo(_app, "2.1.0", Publisher).IsUpdateNeeded());
            Assert.False(new ProgramInfo(_app, "2.0.0", Publisher).IsUpdateNeeded());
            Assert.False(new ProgramInfo(_app, "1.9.0", Publisher).IsUpdateNeeded());
            Assert.True(new ProgramInfo(_app, "1.0.0", "Other Publisher").IsUpdateNeeded());

            Assert.True(new ProgramInfo(_app, "1.9.0", Publisher).IsVersionDowngrade());
            Assert.False(new ProgramInfo(_app, "2.1.0", Publisher).IsVersionDowngrade());

            Assert.True(ProgramInfo.IsAppInstalled(_app, out string version));
            Assert.Equal("2.0.0", version);
        }

        [Fact]
        public void ProgramInfo_AllowedDowngrade_NeedsUpdateForAnyOtherVersion()
        {
            AddUninstallEntry("2.0.0");
            // "ALLOW" permits a downgrade, while "deny" below doesn't. With a downgrade allowed,
            // any version other than the installed one needs an update.
            SetValue(SosKey, "downgrade", "ALLOW");

            Assert.True(UpdaterUtils.AllowDowngradeSOS());
            Assert.True(new ProgramInfo(_app, "1.9.0", Publisher).IsUpdateNeeded());
            Assert.False(new ProgramInfo(_app, "2.0.0", Publisher).IsUpdateNeeded());

            SetValue(SosKey, "downgrade", "deny");
            Assert.False(UpdaterUtils.AllowDowngradeSOS());
        }

        [Fact]
        public void ProgramInfo_MissingOrBadEntries_AreNotInstalledAndNoDowngrade()
        {
            // A version that can't be parsed counts as no downgrade.
            AddUninstallEntry("not-a-version");
            string other = "Absent " + Guid.NewGuid().ToString("N");

            Assert.False(new ProgramInfo(_app, "1.0", Publisher).IsVersionDowngrade());
            Assert.False(new ProgramInfo(other, "1.0", Publisher).IsVersionDowngrade());
            Assert.True(new ProgramInfo(other, "1.0", Publisher).IsUpdateNeeded());
            Assert.False(ProgramInfo.IsAppInstalled(other, out string none));
            Assert.Null(none);
            // A null name gives false instead of throwing.
            Assert.False(ProgramInfo.IsAppInstalled(null, out _));
        }

        [Fact]
        public void PartitionInfoMng_ReadsTheSourceDriveOfTheRamdiskBoot()
        {
            // This key normally exists, so afterwards only the value is removed.
            SetValue(@"SYSTEM\CurrentControlSet\Control", "PEBootRamdiskSourceDrive", @"E:\");

            Assert.Equal(@"E:\", PartitionInfoMng.GetSourceDrive());
            Assert.Equal(@"E:\", PartitionInfoMng.SOSExternalBootDrive);
        }

        [Fact]
        public void NamedSwitch_StoresBoolAsTextAndReadsItAsBool()
        {
            SetValue(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox");

            Assert.True(EvrivexDebugSwitcher.SetUseLocalFileSysForMailbox(true));
            // The switch is stored as text but read back as a bool. In release builds the default
            // false comes back.
            Assert.Equal(Debug(true, false), EvrivexDebugSwitcher.ShouldUseLocalFileSysForMailbox(false));
        }
    }
}
