using System;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    // Inside the namespace, so that Registry is Microsoft.Win32's class and not the offline hive stand-in's namespace.
    using Microsoft.Win32;

    /// <summary>
    /// Each test works in a fresh GUID-named key under HKCU, and Dispose removes the whole tree.
    /// </summary>
    public class RegistryHelperTests : IDisposable
    {
        private const string RunOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private readonly string _path = @"Software\UtilitiesTests-RegistryHelper-" + Guid.NewGuid().ToString("N");
        private readonly RegistryKey _key;

        public RegistryHelperTests()
        {
            _key = Registry.CurrentUser.CreateSubKey(_path);
        }

        public void Dispose()
        {
            _key.Close();
            // false: a test may already have removed the key, and that must not throw.
            Registry.CurrentUser.DeleteSubKeyTree(_path, false);
        }

        [Fact]
        public void SetKeyValue_WritesEachKind_AndIsKeyValueEqualComparesValueAndKind()
        {
            // Each row is kind, value written, value compared. The ExpandString row compares in
            // other case; MultiString is written from comma-separated text; the QWord value
            // exceeds Int32.MaxValue.
            string[][] values =
            {
                new[] { "String", "Text", "text" }, new[] { "ExpandString", @"C:\Windows", @"c:\windows" },
                new[] { "Binary", "bytes", "bytes" }, new[] { "MultiString", "a,b", "a,b" }, new[] { "QWord", "5000000000", "5000000000" },
            };
            foreach (string[] v in values)
            {
                Assert.True(RegistryHelper.SetKeyValue(_key, v[0], v[1], v[0]));
                // The kind is passed by its RegistryValueKind name, so the stored kind must read
                // back as the same name.
                Assert.Equal(v[0], _key.GetValueKind(v[0]).ToString());
                Assert.True(RegistryHelper.IsKeyValueEqual(_key, v[0], v[2], v[0]));
            }
            Assert.True(RegistryHelper.SetKeyValue(_key, "DWord", "5", "DWord"));
            Assert.Equal(5, _key.GetValue("DWord"));
            Assert.True(RegistryHelper.IsKeyValueEqual(_key, "DWord", "5", "DWord"));
            Assert.False(RegistryHelper.IsKeyValueEqual(_key, "String", "other", "String"));
            // The same text under another kind is not equal, and a missing value never is.
            Assert.False(RegistryHelper.IsKeyValueEqual(_key, "String", "text", "ExpandString"));
            Assert.False(RegistryHelper.IsKeyValueEqual(_key, "missing", "text", "String"));
        }

        [Fact]
        public void SetKeyValue_TakesADWordAboveTheSignedMaximum()
        {
            // 4294967295 does not fit in an Int32 but is a valid unsigned DWORD, so it must be
            // accepted.
            Assert.True(RegistryHelper.SetKeyValue(_key, "DWord", "4294967295", "DWord"));
            Assert.True(RegistryHelper.IsKeyValueEqual(_key, "DWord", "4294967295", "DWord"));
        }

        [Fact]
        public void BadValues_AreRefusedWithoutThrowing()
        {
            // Each bad call returns false without throwing. The final check shows the failed calls
            // wrote nothing.
            Assert.False(RegistryHelper.SetKeyValue(_key, "d", "not a number", "DWord"));
            Assert.False(RegistryHelper.SetKeyValue(_key, "s", "", "String"));
            Assert.False(RegistryHelper.SetKeyValue(null, "s", "x", "String"));
            Assert.False(RegistryHelper.CreateSubKey(_key, " "));
            Assert.False(RegistryHelper.RenameValue(_key, "missing", "other"));
            Assert.False(RegistryHelper.DeleteValue(null, "s"));
            Assert.False(RegistryHelper.DeleteSubKey(_key, ""));
            Assert.False(RegistryHelper.AddKeyStringValue(null, "s", "x"));
            Assert.False(RegistryHelper.CopyKey(_key, "missing", "copy"));
            Assert.False(RegistryHelper.RenameSubKey(_key, "missing", "new"));
            Assert.Empty(_key.GetValueNames());
        }

        [Fact]
        public void RenameValue_KeepsTheDataAndKind()
        {
            // A QWord is used so the test can tell that the kind survives the rename.
            _key.SetValue("old", 42L, RegistryValueKind.QWord);

            Assert.True(RegistryHelper.RenameValue(_key, "old", "new"));

            // Value names match ignoring case.
            Assert.False(RegistryHelper.IsKeyValueExist(_key, "OLD"));
            Assert.True(RegistryHelper.IsKeyValueExist(_key, "NEW"));
            Assert.Equal(42L, _key.GetValue("new"));
            Assert.Equal(RegistryValueKind.QWord, _key.GetValueKind("new"));
        }

        [Fact]
        public void CopyKey_CopiesTheTree_AndRenameSubKeyMovesIt()
        {
            Assert.True(RegistryHelper.CreateSubKey(_key, @"key1\key1-1"));
            _key.OpenSubKey("key1", true).SetValue("v", "top");
            _key.OpenSubKey(@"key1\key1-1", true).SetValue("w", "child");

            Assert.True(RegistryHelper.CopyKey(_key, "key1", "key2"));
            // Renamed after the copy, so key2 and key3 come from the same source tree.
            Assert.True(RegistryHelper.RenameSubKey(_key, "key1", "key3"));

            Assert.False(RegistryHelper.IsSubKeyExist(_key, "key1"));
            Assert.True(RegistryHelper.IsSubKeyExist(_key, "KEY2"));
            // Both keys must keep values at both levels.
            foreach (string name in new[] { "key2", "key3" })
            {
                Assert.Equal("top", _key.OpenSubKey(name).GetValue("v"));
                Assert.Equal("child", _key.OpenSubKey(name + @"\key1-1").GetValue("w"));
            }
        }

        [Fact]
        public void RenameSubKey_KeepsTheSourceWhenAChildIsNotCopied()
        {
            _key.CreateSubKey(@"key1\a\b").Close();
            using (RegistryKey key2 = _key.CreateSubKey("key2"))
            {
                // a volatile key takes no lasting subkey: key1\a\b cannot be copied below it
                key2.CreateSubKey("a", RegistryKeyPermissionCheck.Default, RegistryOptions.Volatile).Close();
            }
            try
            {
                // The rename fails, and the source must stay in place so a partial copy loses no
                // data.
                Assert.False(RegistryHelper.RenameSubKey(_key, "key1", "key2"));
                Assert.True(RegistryHelper.IsSubKeyExist(_key, "key1"));
            }
            finally
            {
                // Mono's registry removes no tree that holds a volatile key, and keeps the key above it until removed once more
                _key.OpenSubKey("key2", true).DeleteSubKey("a");
                _key.DeleteSubKey("key2");
                // Dispose deletes the key again, but it passes false, so the second delete does
                // not throw.
                Registry.CurrentUser.DeleteSubKeyTree(_path);
            }
        }

        [Fact]
        public void DeleteRegistry_RemovesTheSubKeyOrValueEachPathNames()
        {
            _key.CreateSubKey(@"tree\leaf").Close();
            _key.SetValue("value", "x");
            _key.SetValue("kept", "x");
            RegistryView view = RegistryView.Registry64;

            // Each path names a subkey or a value. Missing targets, including a value below a
            // missing key, are skipped without throwing, and "kept" survives.
            RegistryHelper.DeleteRegistry(new[]
            {
                Tuple.Create(_path + @"\tree", RegistryHive.CurrentUser, view),
                Tuple.Create(_path + @"\value", RegistryHive.CurrentUser, view),
                Tuple.Create(_path + @"\missing", RegistryHive.CurrentUser, view),
                Tuple.Create(_path + @"\NoSuchKey\value", RegistryHive.CurrentUser, view),
            });

            // Mono's registry drops every open handle of a key when one of them is closed: open it again.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_path))
            {
                Assert.Empty(key.GetSubKeyNames());
                Assert.Equal(new[] { "kept" }, key.GetValueNames());
            }
        }

        [Fact]
        public void StartupAndRunOnceEntries_AreAddedToAndRemovedFromRunOnce()
        {
            // Records whether RunOnce existed, so the finally block removes the key only if this
            // test created it.
            bool created = Registry.LocalMachine.OpenSubKey(RunOnce) == null;
            string app = "UtilitiesTests-" + Guid.NewGuid().ToString("N");
            if (created)
            {
                // Without the RunOnce key, the startup entry cannot be added.
                Assert.False(RegistryHelper.AddAppToStartup(app, @"C:\apps\app.exe"));
            }
            // Created so the following adds have a key to write into.
            Registry.LocalMachine.CreateSubKey(RunOnce).Close();
            Func<object> entry = () => Registry.LocalMachine.OpenSubKey(RunOnce).GetValue(app);
            try
            {
                Assert.True(RegistryHelper.AddAppToStartup(app, @"C:\apps\app.exe"));
                Assert.Equal(@"C:\apps\app.exe", entry());
                // Both calls write the same value name under RunOnce, so the second overwrites the
                // first.
                Assert.True(RegistryHelper.AddLocalMachineRunOnce(app, @"C:\apps\other.exe"));
                Assert.Equal(@"C:\apps\other.exe", entry());
                Assert.True(RegistryHelper.RemoveAppFromStartup(app));
                Assert.Null(entry());
            }
            finally
            {
                // false: the value may already have been removed.
                Registry.LocalMachine.OpenSubKey(RunOnce, true).DeleteValue(app, false);
                if (created)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(RunOnce, false);
                }
            }
        }
    }

    // The SOS counters live in one fixed HKLM key: the tests keep their values and put them back.
    public class SosCounterTests : IDisposable
    {
        private static readonly string Agent = DorviNor.RegistryContents.Agent_HKLM_Regsitry_Entry;
        private static readonly string Enable = DorviNor.RegistryContents.EnableSosCount;
        private static readonly string Disable = DorviNor.RegistryContents.DisableSosCount;
        private readonly object[] _saved;

        public SosCounterTests()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Agent))
            {
                // Null when the key or value is missing; Dispose then leaves that value absent.
                _saved = new[] { key?.GetValue(Enable), key?.GetValue(Disable) };
            }
        }

        public void Dispose()
        {
            // CreateSubKey opens the key, creating it if it is missing, so restoring cannot fail
            // on a missing key.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Agent))
            {
                // Values are removed first, so a value that did not exist before the test is gone
                // afterwards.
                key.DeleteValue(Enable, false);
                key.DeleteValue(Disable, false);
                if (_saved[0] != null)
                {
                    key.SetValue(Enable, _saved[0]);
                }
                if (_saved[1] != null)
                {
                    key.SetValue(Disable, _saved[1]);
                }
            }
        }

        private static object Value(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Agent))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void EnableCount_ReachesTheMaximumAfterThreeEnables()
        {
            // Reset starts each test from a known count.
            SOSControl.ResetSosEnableTimes();
            SOSControl.UpdateSosEnableTimes();
            SOSControl.UpdateSosEnableTimes();
            // Two enables stay below the maximum of three.
            Assert.False(SOSControl.GetSosEnableMaxTimes());

            SOSControl.UpdateSosEnableTimes();

            // The count is stored as a string.
            Assert.Equal("3", Value(Enable));
            Assert.True(SOSControl.GetSosEnableMaxTimes());
        }

        [Fact]
        public void AnEnableAfterADisableByCode_OnlyClearsTheDisableCount()
        {
            SOSControl.ResetSosEnableTimes();
            Assert.True(SOSControl.CountSosDisableTimes(1));

            // After a disable counted with code 1, an enable clears the disable count and does not
            // count itself.
            SOSControl.UpdateSosEnableTimes();

            Assert.Equal("0", Value(Enable));
            Assert.Equal("0", Value(Disable));
        }

        [Fact]
        public void AMissingOrBadCount_StartsOverAtOne()
        {
            SOSControl.ResetSosEnableTimes();
            // The value is deleted outright to test a missing count.
            Registry.LocalMachine.OpenSubKey(Agent, true).DeleteValue(Enable);
            Assert.False(SOSControl.GetSosEnableMaxTimes());
            SOSControl.UpdateSosEnableTimes();
            Assert.Equal("1", Value(Enable));

            // A non-numeric count is treated like a missing one, and the next enable starts again
            // at 1.
            Registry.LocalMachine.OpenSubKey(Agent, true).SetValue(Enable, "many");
            Assert.False(SOSControl.GetSosEnableMaxTimes());
            SOSControl.UpdateSosEnableTimes();
            Assert.Equal("1", Value(Enable));
        }
    }
}
