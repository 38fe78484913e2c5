using System;
using System.IO;
using System.Linq;
using Proxy.Mono.Utility.EvvorioLog;
using Xunit;

// Logging, log settings and the shared port file are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoggingTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("logs").FullName;
        readonly LogLevel savedLevel = LogManager.LogLevel;
        readonly ulong savedFlags = LogManager.DebugFlags;

        public void Dispose()
        {
            LogManager.LogLevel = savedLevel;
            LogManager.DebugFlags = savedFlags;
        }

        string[] LogFiles(string baseName) =>
            Directory.GetFiles(dir, $"{Environment.MachineName}-{baseName}-{DateTime.Now:yyyy-MM-dd}-*.log").OrderBy(f => f).ToArray();

        static string ReadLog(string path)
        {
            LinuxFileLogger.Flush();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void LinesLandInTheNewFileUnderTheModuleName()
        {
            LogManager.LogLevel = LogLevel.Debug;
            LinuxFileLogger.Setup(dir, "lines", LogLevel.Debug);
            var log = new InstanceLogger(new Logger("LoggingModule"), this);

            log.WriteInfo("value {0} {{kept}}", 42);
            log.WriteDebug("no arguments {here}");

            string text = ReadLog(Assert.Single(LogFiles("lines")));
            Assert.StartsWith("Log file for: lines. Log Level: Debug.", text);
            Assert.Matches(@"LoggingModule\t\[ *\d+\]LoggingTests\[[0-9a-f]{8}\] value 42 \{kept\}", text);
            Assert.Contains("LoggingTests", text.Split('\n').Single(l => l.Contains("no arguments {here}")));
        }

        [Fact]
        public void LevelAndDebugFlagsFilterLines()
        {
            LinuxFileLogger.Setup(dir, "filter", LogLevel.Debug);
            var log = new InstanceLogger(new Logger("FilterModule"), this);

            LogManager.LogLevel = LogLevel.Warning;
            log.WriteInfo("dropped by level");
            log.WriteWarning("warning kept");

            LogManager.LogLevel = LogLevel.Debug;
            LogManager.DebugFlags = 0;
            log.WriteInfo(Logger.LOGS_HOST_APP, "dropped by flag");
            log.WriteError(Logger.LOGS_HOST_APP, "flagged error kept");
            log.WriteException(Logger.LOGS_HOST_APP, new InvalidOperationException("flagged exception {kept}"));
            LogManager.DebugFlags = Logger.LOGS_HOST_APP;
            log.WriteInfo(Logger.LOGS_HOST_APP, "flag set kept");

            string text = ReadLog(Assert.Single(LogFiles("filter")));
            Assert.DoesNotContain("dropped", text);
            Assert.Contains("warning kept", text);
            Assert.Contains("flagged error kept", text);
            Assert.Contains("Message: flagged exception {kept}", text);
            Assert.Contains("flag set kept", text);
        }

        [Fact]
        public void SetupWithOtherParametersOpensTheNextFile()
        {
            LogManager.LogLevel = LogLevel.Debug;
            LinuxFileLogger.Setup(dir, "next", LogLevel.Debug);
            LinuxFileLogger.Setup(dir, "next", LogLevel.Info);
            new InstanceLogger(new Logger("NextModule"), this).WriteDebug("dropped by the file's level");

            var files = LogFiles("next");
            Assert.Equal(2, files.Length);
            Assert.EndsWith("-0001.log", files[1]);
            Assert.Equal("Log file for: next. Log Level: Info." + Environment.NewLine, ReadLog(files[1]));
        }

        [Fact]
        public void FilesOlderThanAWeekAreCleanedUp()
        {
            string old = Path.Combine(dir, $"{Environment.MachineName}-clean-2020-01-01-0000.log");
            string recent = Path.Combine(dir, $"{Environment.MachineName}-clean-2020-01-02-0000.log");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            File.SetCreationTime(old, DateTime.Now.AddDays(-8));

            LinuxFileLogger.Setup(dir, "clean", LogLevel.Info);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void EmptyDirOrBaseNameIsRefusedAndAnUnusableDirFallsBackToSyslog()
        {
            Assert.Throws<Exception>(() => LinuxFileLogger.Setup("", "empty", LogLevel.Info));
            Assert.Throws<Exception>(() => LinuxFileLogger.Setup(dir, "", LogLevel.Info));

            string notADir = Path.Combine(dir, "file");
            File.WriteAllText(notADir, "");
            LinuxFileLogger.Setup(Path.Combine(notADir, "logs"), "syslog", LogLevel.Info);
            new InstanceLogger(new Logger("SyslogModule"), this).WriteError("to syslog");
            Assert.Equal(new[] { notADir }, Directory.GetFileSystemEntries(dir));
        }
    }
}
