using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DorviNor;
using Evrivex;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    /// <summary>
    /// Each test gets its own temporary folder as the ESP root, so no test sees another test's
    /// logs.
    /// </summary>
    public sealed class DiagnosticsTests : IDisposable
    {
        private readonly string _esp = Path.Combine(Path.GetTempPath(), "esp-" + Guid.NewGuid().ToString("N"));

        public DiagnosticsTests() => Directory.CreateDirectory(_esp);

        /// <summary>
        /// Deletes recursively, because the tests create nested EFI folders below the root.
        /// </summary>
        public void Dispose() => Directory.Delete(_esp, true);

        // Writes a log where DiagsLogReader looks for it, building the path as the reader does.
        private void WriteLog(string relPath, string text)
        {
            string path = Path.Combine(_esp, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Builds a minimal diagnostic log. Only the log number, the full version and the error
        /// code vary; the other values are fixed.
        /// </summary>
        private static string Log(string number, string version, string errorCode) =>
            "<?xml version=\"1.0\"?><SupportAssistPrebootDiagnosticLog><Schema>1.0</Schema><LogNumber>" + number +
            "</LogNumber><ePSA_Data><ePSAFullVersion>" + version + "</ePSAFullVersion><Result>Fail</Result><LogData>" +
            "<ErrorCode>" + errorCode + "</ErrorCode><ValidationCode>7F3A</ValidationCode></LogData></ePSA_Data>" +
            "<BIOS_Data><ErrorCategory>Storage</ErrorCategory><Flags>1</Flags></BIOS_Data></SupportAssistPrebootDiagnosticLog>";

        [Fact]
        public void DiagsLogReader_ReadsCurrentAndPreviousLogsAndTheEpsaVersion()
        {
            WriteLog(@"EFI\Torritix\logs\diags_current.xml", Log("12", "4301.10", "2000-0142"));
            WriteLog(@"EFI\Torritix\logs\diags_previous.xml", Log("11", "4301.9", "2000-0141"));

            var reader = new DiagsLogReader(_esp);

            Assert.Equal("12", reader.Current.LogNum);
            Assert.Equal("Storage", reader.Current.biosData.ErrCat);
            Assert.Contains("EpsaData.LogData.ErrorCode=2000-0142", reader.Current.ToString());
            Assert.Contains("EpsaData.Result=Fail", reader.Current.ToString());
            Assert.Contains("BiosData.Flags=1", reader.Current.ToString());
            Assert.Equal("11", reader.Previous.LogNum);
            // The version is read from the current log, not the previous one: 4301.10 rather than
            // 4301.9.
            Assert.Equal("4301.10", DiagsLogReader.ReadESPAversion(_esp));
        }

        [Fact]
        public void DiagsLogReader_WithoutPreviousOrWithBrokenCurrent_KeepsEmptyLogs()
        {
            // The XML is cut off. The reader is expected to keep an empty current log rather than
            // throw.
            WriteLog(@"EFI\Torritix\logs\diags_current.xml", "<SupportAssistPrebootDiagnosticLog><LogNumber>");

            var reader = new DiagsLogReader(_esp);

            Assert.Equal(string.Empty, reader.Current.LogNum);
            // No previous file was written, so Previous prints as an empty string.
            Assert.Equal(string.Empty, reader.Previous.ToString());
            Assert.Equal("unknown", DiagsLogReader.ReadESPAversion(_esp));
        }

        [Fact]
        public void DiagsLogReader_WithoutCurrentLog_ThrowsAndTheVersionIsUnknown()
        {
            // A missing current log makes the reader throw. ReadESPAversion instead falls back to
            // "unknown", both for an empty root and for a root that does not exist.
            Assert.Throws<FileNotFoundException>(() => new DiagsLogReader(_esp));
            Assert.Equal("unknown", DiagsLogReader.ReadESPAversion(_esp));
            Assert.Equal("unknown", DiagsLogReader.ReadESPAversion(Path.Combine(_esp, "none")));
        }

        [Fact]
        public void DiagResult_JoinsErrorCodesAndTakesValidationCodesFromUrls()
        {
            var result = new DiagResult("Storage", DiagResultStatus.Fail, new List<ErrorResultObj>
            {
                new ErrorResultObj("Disk0", "2000-0142", "https://qr.example/epsa?ValCode=7F3A&c=1"),
                new ErrorResultObj("Disk1", "2000-0151", "https://qr.example/epsa?c=2"),
                new ErrorResultObj("Fan", "2000-0511", null),
            });

            // Error codes are joined with commas in list order, including entries whose URL is
            // null.
            Assert.Equal("2000-0142,2000-0151,2000-0511", result.ErrorCode);
            // Only the first URL has a ValCode parameter, and its value is ended with a newline.
            // URLs without the parameter, and null URLs, add nothing.
            Assert.Equal("7F3A\n", result.ValidationCode);
        }

        [Fact]
        public void DiagResult_WithoutErrors_HasEmptyCodes()
        {
            // A null error list gives empty strings, not null.
            var result = new DiagResult("Memory", DiagResultStatus.Pass, null);

            Assert.Equal(string.Empty, result.ErrorCode);
            Assert.Equal(string.Empty, result.ValidationCode);
        }

        [Fact]
        public void ExceptionHelper_LogsUnhandledExceptionsAsFatal()
        {
            var log = new StringWriter();
            // Trace listeners are shared by the whole process, so the writer is wrapped to
            // serialize writes from any thread.
            var listener = new TextWriterTraceListener(TextWriter.Synchronized(log));
            Trace.Listeners.Add(listener);
            try
            {
                // A random marker keeps the assertion from matching trace output written by
                // another test.
                string marker = Guid.NewGuid().ToString("N");
                ExceptionHelper.GlobalExceptionHandler(AppDomain.CurrentDomain,
                    new UnhandledExceptionEventArgs(new InvalidOperationException(marker), false));

                Assert.Contains("[FATAL] Unhandled exception caught : System.InvalidOperationException: " + marker, log.ToString());
            }
            finally
            {
                // Trace.Listeners is process-wide. Removing the listener keeps later tests from
                // writing into this writer.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
