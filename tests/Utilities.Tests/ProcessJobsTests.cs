using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    /// <summary>
    /// Runs /bin/sh, so these tests need a Unix-like host.
    /// </summary>
    public class ProcessJobsTests : IDisposable
    {
        private const string Shell = "/bin/sh";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ProcessJobsTests-" + Guid.NewGuid().ToString("N"));

        public ProcessJobsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void LaunchApp_WaitsForTheProcessAndReturnsItsExitCode()
        {
            string mark = Path.Combine(_dir, "ran");

            // Because of the sleep, the mark existing on return shows LaunchApp waited; exit code
            // 3 is passed through unchanged.
            Assert.Equal(3, ProcessHelper.LaunchApp(Shell, "-c \"sleep 1; touch '" + mark + "'; exit 3\""));
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void LaunchApp_WithRedirectedOutput_HandsEachLineToTheHandler()
        {
            var lines = new ConcurrentQueue<string>();
            // Data is null once output ends, so that call is skipped.
            DataReceivedEventHandler handler = (s, e) =>
            {
                if (e.Data != null)
                {
                    lines.Enqueue(e.Data);
                }
            };

            int code = ProcessHelper.LaunchApp(Shell, "-c \"echo one; echo two\"", shouldRedirectStandardOutput: true, dataReceivedHandler: handler);

            Assert.Equal(0, code);
            Assert.Equal(new[] { "one", "two" }, lines);
        }

        [Fact]
        public void LaunchApp_EndsAProcessStillRunningAfterTheTimeout()
        {
            var watch = Stopwatch.StartNew();

            // The 30-second sleep outlives the 1-second timeout. A quick return with a non-zero
            // code shows the process was ended.
            int code = ProcessHelper.LaunchApp(Shell, "-c \"sleep 30\"", waitTimeoutSeconds: 1);

            // 20 seconds leaves room for slow machines and is still well below the 30-second
            // sleep.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
            Assert.NotEqual(0, code);
        }

        [Fact]
        public void ExecuteCMD_ReturnsTheOutputAndTheExitCode()
        {
            string output;

            Assert.Equal(2, ProcessHelper.ExecuteCMD(Shell, "-c \"echo hello; exit 2\"", out output));
            Assert.Equal("hello", output.Trim());
        }

        [Fact]
        public void SimpleProcessStart_ReturnsTheIdWithoutWaiting()
        {
            string mark = Path.Combine(_dir, "ran");

            int id = ProcessHelper.SimpleProcessStart(Shell, "-c \"sleep 1; touch '" + mark + "'\"");

            Assert.True(id > 0);
            // The child sleeps 1 second before touching the mark, so the mark is absent right
            // after the call returns.
            Assert.False(File.Exists(mark));
            SpinWait.SpinUntil(() => File.Exists(mark), 10000);
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void StartProcess_ThenEndProcess_StopsIt()
        {
            Process proc = ProcessHelper.StartProcess(Shell, "-c \"sleep 30\"");
            Assert.NotNull(proc);
            Assert.False(proc.HasExited);
            // A separate Process object watches the same id, so the exit check does not depend on
            // proc's state after EndProcess.
            Process watched = Process.GetProcessById(proc.Id);

            ProcessHelper.EndProcess(proc);

            Assert.True(watched.WaitForExit(10000));
        }

        [Fact]
        public void StartProcess_OfAMissingProgram_ReturnsNull()
        {
            // A missing program gives null rather than an exception.
            Assert.Null(ProcessHelper.StartProcess(Path.Combine(_dir, "missing"), null));
        }
    }
}
