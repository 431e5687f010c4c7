using System;
using System.Collections.Generic;
using System.IO;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    // The SOS parser is one instance for the process: its tests share this class, so they run one at a time.
    public class SettingsParserTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SettingsParserTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _base;
        private readonly string _override;

        public SettingsParserTests()
        {
            _base = Path.Combine(_dir, "apps", "bin", "sys_settings_sos.xml");
            _override = Path.Combine(_dir, "data", "sys_settings_sos.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(_base));
            Directory.CreateDirectory(Path.GetDirectoryName(_override));
            SysSosSettingsParser.ReSetFilePath(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private class WinSettings : SysWinSettingsParser
        {
            public bool Load(string file) => Parse(file);
        }

        private class SosSettings : SysSosSettingsParser
        {
            public List<OSInfo> OSMap => _OSMaps;
        }

        private static string Platform(string name, string settings) => "<platform name=\"" + name + "\">" + settings + "</platform>";

        private static string Set(string name, string value) => "<setting name=\"" + name + "\">" + value + "</setting>";

        private static string Os(int index, string langs, string wim) => "<os index=\"" + index + "\" code=\"win10\" subcode=\"pro\">"
            + langs + "<url signature=\"sig\">" + wim + "</url></os>";

        private static string Write(string path, string settings, string osmap = "")
        {
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><SysSettings xmlns=\"urn:sys-settings\"><Object><settings>"
                + settings + "</settings><osmap>" + osmap + "</osmap></Object></SysSettings>");
            return path;
        }

        private static SysSosSettingsParser Reloaded()
        {
            SysSosSettingsParser parser = SysSosSettingsParser.GetInstace();
            parser.Reload();
            return parser;
        }

        [Fact]
        public void SosSettings_OverrideFileWinsOverTheBaseFile()
        {
            Write(_base, Platform("any", Set(SysSettingsConstants.SOSDisableTag, "false") + Set(SysSettingsConstants.AGENT_MAX_HEAP_SIZE, "256")));
            Write(_override, Platform("any", Set(SysSettingsConstants.AGENT_MAX_HEAP_SIZE, "512")));

            SysSosSettingsParser parser = Reloaded();

            Assert.Equal("false", parser.GetValue(SysSettingsConstants.SOSDisableTag));
            Assert.Equal(512, parser.GetIntValue(SysSettingsConstants.AGENT_MAX_HEAP_SIZE, 0));
        }

        [Fact]
        public void WinSettings_ReadsOneSettingsFile()
        {
            string file = Write(Path.Combine(_dir, "sys_settings_win.xml"), Platform("any", Set(SysSettingsConstants.TelemetryDisableTag, "true")));
            var parser = new WinSettings();

            Assert.True(parser.Load(file));
            Assert.True(parser.GetBoolValue(SysSettingsConstants.TelemetryDisableTag, false));
            Assert.False(parser.Load(Path.Combine(_dir, "missing.xml")));
        }

        [Fact]
        public void TypedGetters_ParseValuesAndFallBackToTheDefault()
        {
            SysSosSettingsParser.ReSetFile(Write(Path.Combine(_dir, "typed.xml"), Platform("any", Set("flag", "TRUE") + Set("badflag", "yes")
                + Set("count", "42") + Set("badcount", "4x2") + Set("day", " Monday ") + Set("badday", "someday"))));
            SysSosSettingsParser parser = Reloaded();

            Assert.Equal("42", parser.GetValue("COUNT"));
            Assert.Equal("none", parser.GetValue("missing", "none"));
            Assert.Null(parser.GetValue(null));
            Assert.True(parser.GetBoolValue("flag", false));
            Assert.True(parser.GetBoolValue("badflag", true));
            Assert.Equal(42, parser.GetIntValue("count", 7));
            Assert.Equal(7, parser.GetIntValue("badcount", 7));
            Assert.Equal(DayOfWeek.Monday, parser.GetEnumValue("day", DayOfWeek.Sunday));
            Assert.Equal(DayOfWeek.Sunday, parser.GetEnumValue("badday", DayOfWeek.Sunday));
        }

        [Fact]
        public void WithoutAnSmbiosPlatformId_OnlyTheAnySectionIsRead()
        {
            Write(_base, Platform("any", Set("a", "1")) + Platform("0A1B", Set("a", "9") + Set("c", "9"))
                + "<platformgroup><platform name=\"0A1B\" />" + Set("d", "9") + "</platformgroup>");

            SysSosSettingsParser parser = Reloaded();

            Assert.Equal("1", parser.GetValue("a"));
            Assert.Null(parser.GetValue("c"));
            Assert.Null(parser.GetValue("d"));
        }

        [Fact]
        public void AMalformedOverrideFile_LeavesTheBaseSettings()
        {
            Write(_base, Platform("any", Set("a", "1")));
            File.WriteAllText(_override, "<SysSettings><Object>");

            Assert.Equal("1", Reloaded().GetValue("a"));
        }

        [Fact]
        public void OSMap_TakesOverrideEntriesFirst_AndTheImageFilterPicksTheLanguage()
        {
            Write(_base, Platform("any", Set("a", "1")), Os(1, "<lang>any</lang>", "base-any.wim") + Os(2, "<lang>en-us</lang>", "base-en.wim"));
            Write(_override, Platform("any", Set("a", "2")), Os(2, "<lang>en-us</lang><lang>fr-fr</lang>", "override-en.wim"));

            List<OSInfo> map = new SosSettings().OSMap;

            Assert.Equal(new[] { 2, 1 }, map.ConvertAll(os => os.Index));
            Assert.Equal("override-en.wim", OSInfoOperation.FilterOutImage(map, "fr", "WIN10", "Pro").Wim[0].Url);
            Assert.Equal("base-any.wim", OSInfoOperation.FilterOutImage(map, "ja", "win10", "pro").Wim[0].Url);
            Assert.Null(OSInfoOperation.FilterOutImage(map, "en", "win11", "pro"));
        }
    }
}
