/*
 * Checks the logging managers: file logging into a folder that does not exist yet, size-based
 * rollover, debug switches read from marker files in the log folder, console output, and the
 * static performance logger. Each file test uses its own new temporary folder. Each calls Close
 * before reading the file or checking settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LORDALIX.Logging;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class LoggingTests
    {
        private static string NewFolder() => Path.Combine(Path.GetTempPath(), "dhp-log-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void FileLoggerWritesEntriesToItsFile()
        {
            string Folder = NewFolder();
            string FileName = Path.Combine(Folder, "test.log");
            var Manager = cLogManagerFile.Create(FileName);
            Assert.NotNull(Manager);
            Manager.GetLogger().LogEntry(LogLevels.Error, "first entry of the test");
            // Close comes before the read so the assertions see everything the manager wrote.
            Manager.Close();

            string Text = File.ReadAllText(FileName);
            Assert.Contains("first entry of the test", Text);
            Assert.Contains("Error", Text);
        }

        [Fact]
        public void FileLoggerRollsOverWhenTheFileIsFull()
        {
            string Folder = NewFolder();
            string FileName = Path.Combine(Folder, "roll.log");
            var Manager = cLogManagerFile.Create(FileName);
            // With a 300-byte limit, entries of 46 characters of text plus their header fill the
            // file after only a few of the ten writes.
            Manager.MaxFileSize = 300;
            var Logger = Manager.GetLogger();
            for (int i = 0; i < 10; i++)
            {
                Logger.LogEntry(LogLevels.Info, "entry number " + i + " with some text to fill the file");
                Manager.Flush();
            }
            Manager.Close();

            // Exactly one rolled file matching roll-*.log is expected beside roll.log, which must
            // hold the latest entry and stay far below the size of all ten entries.
            Assert.Single(Directory.GetFiles(Folder, "roll-*.log"));
            Assert.Contains("entry number 9", File.ReadAllText(FileName));
            Assert.True(new FileInfo(FileName).Length < 1000);
        }

        [Fact]
        public void DebugFilesSwitchOnDebugLevelAndFlags()
        {
            string Folder = NewFolder();
            Directory.CreateDirectory(Folder);
            // Empty marker files named debug and debug_sql in the log folder are expected to raise
            // the level to Debug and switch on the sql flag; ldap has no marker file and stays
            // off.
            File.WriteAllText(Path.Combine(Folder, "debug"), "");
            File.WriteAllText(Path.Combine(Folder, "debug_sql"), "");
            var Manager = cLogManagerFile.Create(Path.Combine(Folder, "flags.log"), new List<string> { "sql", "ldap" });
            Manager.Close();

            Assert.Equal(LogLevels.Debug, Manager.Level);
            Assert.True(Manager.CheckDebugFlag("sql"));
            Assert.False(Manager.CheckDebugFlag("ldap"));
        }

        [Fact]
        public void ConsoleLoggerWritesTheEntryLine()
        {
            var Out = Console.Out;
            var Writer = new StringWriter();
            // Console.Out is process-wide, so the original writer is restored in finally even if
            // logging throws.
            Console.SetOut(Writer);
            try
            {
                new cLoggerManagerConsole().GetLogger().LogEntry(LogLevels.Warning, "console entry of the test");
            }
            finally { Console.SetOut(Out); }
            Assert.Contains("console entry of the test", Writer.ToString());
            Assert.Contains("Warning", Writer.ToString());
        }

        [Fact]
        public void PerformanceLoggerWritesStartAndEnd()
        {
            string FileName = Path.Combine(NewFolder(), "perf.log");
            var Manager = cLogManagerFile.Create(FileName);
            // The level is raised to Debug before the manager is installed, and IsActive is
            // expected to be true with it.
            Manager.Level = LogLevels.Debug;
            var OldManager = cPerformanceLogger.Manager;
            // SetManager changes static state, so the previous manager is put back in finally
            // before this one is closed.
            cPerformanceLogger.SetManager(Manager);
            try
            {
                Assert.True(cPerformanceLogger.IsActive);
                DateTime Start = DateTime.UtcNow;
                cPerformanceLogger.LogPerformanceStart(1, "the job", "case", Start);
                cPerformanceLogger.LogPerformanceEnd(1, "the job", "case", Start, Start, "ok", 5);
            }
            finally { cPerformanceLogger.SetManager(OldManager); }
            Manager.Close();

            string Text = File.ReadAllText(FileName);
            Assert.Contains("Start  'case-", Text);
            Assert.Contains("for 'the job': ", Text);
            Assert.Contains("Result: ok, ErrorCode: 5", Text);
        }
    }
}
