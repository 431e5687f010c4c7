using System;
using System.Diagnostics;
using System.IO;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    public class WinREHelperTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "WinREHelperTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _record;
        private readonly string _winRE;
        private readonly string _windows;
        private readonly string _bootMenu;

        public WinREHelperTests()
        {
            _record = Path.Combine(_dir, "reagentc.args");
            _winRE = Path.Combine(_dir, "Recovery", "Windows RE");
            _windows = Path.Combine(_dir, "OS", "Windows");
            _bootMenu = Path.Combine(_dir, "boot menu.xml");
            Directory.CreateDirectory(_winRE);
            Directory.CreateDirectory(_windows);
            File.WriteAllText(_bootMenu, "<bootmenu/>");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        // Stands in for reagentc.exe: writes each argument it gets on a line, then exits with the given code.
        private string Reagentc(int exitCode)
        {
            string path = Path.Combine(_dir, "reagentc");
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + _record + "'\nexit " + exitCode + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private string[] Recorded()
        {
            return File.ReadAllLines(_record);
        }

        [Fact]
        public void RegisterWinREToOS_RunsReagentcWithTheImagePathAndTarget()
        {
            WinREHelper.RegisterWinREToOS(Reagentc(0), _winRE, _windows);

            Assert.Equal(new[] { "/setreimage", "/path", _winRE, "/index", "1", "/target", _windows }, Recorded());
        }

        [Fact]
        public void RunBootShellLinkCommand_RunsReagentcWithTheConfigFileAndTarget_KeepingATrailingBackslash()
        {
            WinREHelper.RunBootShellLinkCommand(Reagentc(0), _bootMenu, _windows + "\\");

            Assert.Equal(new[] { "/setbootshelllink", "/configfile", _bootMenu, "/target", _windows + "\\" }, Recorded());
        }

        [Fact]
        public void AFailingReagentc_IsRunOnceAndNothingIsThrown()
        {
            WinREHelper.RegisterWinREToOS(Reagentc(2), _winRE, _windows);

            Assert.Equal("/setreimage", Recorded()[0]);
        }

        [Fact]
        public void MissingReagentcOrPaths_RunNothing()
        {
            string reagentc = Reagentc(0);
            string missing = Path.Combine(_dir, "missing");

            WinREHelper.RegisterWinREToOS(missing, _winRE, _windows);
            WinREHelper.RegisterWinREToOS(reagentc, missing, _windows);
            WinREHelper.RegisterWinREToOS(reagentc, _winRE, missing);
            WinREHelper.RunBootShellLinkCommand(reagentc, missing, _windows);
            WinREHelper.RunBootShellLinkCommand(reagentc, _bootMenu, missing);

            Assert.False(File.Exists(_record));
        }
    }
}
