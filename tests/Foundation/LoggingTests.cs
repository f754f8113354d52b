using System;
using System.IO;
using LORDALIX.Logging;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class LoggingTests
    {
        [Fact]
        public void FileLoggerWritesEntriesToItsFile()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "dhp-log-" + Guid.NewGuid().ToString("N"));
            string FileName = Path.Combine(Folder, "test.log");
            var Manager = cLogManagerFile.Create(FileName);
            Assert.NotNull(Manager);
            Manager.GetLogger().LogEntry(LogLevels.Error, "first entry of the test");
            Manager.Close();

            string Text = File.ReadAllText(FileName);
            Assert.Contains("first entry of the test", Text);
            Assert.Contains("Error", Text);
        }
    }
}
