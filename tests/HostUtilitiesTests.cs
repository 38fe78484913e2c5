using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Linux.DebugLogSettings;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.EvvorioConfig;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Utility.EvvorioPlatformInfo;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        readonly string dir = Directory.CreateTempSubdirectory("config").FullName;

        [Fact]
        public void ValuesSavedByOneInstanceAreLoadedByTheNext()
        {
            var first = new EvvorioConfigLinuxOnDisk("settings.config", dir);
            first.SetValue("Name", "a <value> & more");
            first.SetValue("Map", new Dictionary<string, string> { ["k1"] = "v1", ["k2"] = "v2" });
            first.SetValue("List", new List<Dictionary<string, string>> { new() { ["x"] = "1" }, new() });

            var second = new EvvorioConfigLinuxOnDisk("settings.config", dir);
            second.GetValue("Name", out string name);
            second.GetValue("Map", out Dictionary<string, string> map);
            second.GetValue("List", out List<Dictionary<string, string>> list);
            second.GetValue("Missing", out string missing);

            Assert.Equal("a <value> & more", name);
            Assert.Equal(new Dictionary<string, string> { ["k1"] = "v1", ["k2"] = "v2" }, map);
            Assert.Equal(2, list.Count);
            Assert.Equal("1", list[0]["x"]);
            Assert.Empty(list[1]);
            Assert.Null(missing);
        }

        [Fact]
        public void ReloadWhileValuesAreSetLosesNone()
        {
            var config = new EvvorioConfigLinuxOnDisk("reload.config", dir);
            config.SetValue("First", "1");
            var reloading = Task.Run(() => { for (int i = 0; i < 300; i++) config.Reload(); });
            for (int i = 0; !reloading.IsCompleted; i++)
            {
                config.SetValue("Key" + i, "v");
                config.GetValue("Key" + i, out string value);
                Assert.Equal("v", value);
            }
        }

        [Fact]
        public void SaveFilterKeepsOnlyListedKeys()
        {
            var config = new EvvorioConfigLinuxOnDisk("filtered.config", dir, "Kept,Other");
            config.SetValue("Kept", "1");
            config.SetValue("Dropped", "2");

            var reloaded = new EvvorioConfigLinuxOnDisk("filtered.config", dir);
            reloaded.GetValue("Kept", out string kept);
            reloaded.GetValue("Dropped", out string dropped);
            Assert.Equal("1", kept);
            Assert.Null(dropped);
        }

        [Fact]
        public void ReadOnlyMissingFileAndUnwritableDirectory()
        {
            var readOnly = new EvvorioConfigLinuxOnDisk("none.config", dir, readOnly: true);
            readOnly.GetValue("Any", out string any);
            Assert.Null(any);
            readOnly.SetValue("Any", "value");
            readOnly.GetValue("Any", out any);
            Assert.Equal("value", any);
            Assert.False(File.Exists(Path.Combine(dir, "none.config")));

            string file = Path.Combine(dir, "file");
            File.WriteAllText(file, "");
            Assert.Throws<Exception>(() => new EvvorioConfigLinuxOnDisk("x.config", Path.Combine(file, "sub")));
        }

        [Fact]
        public void InMemoryConfigKeepsStrings()
        {
            var config = new EvvorioConfigLinuxInMemory();
            config.SetValue("Name", "one");
            config.SetValue("Name", "two");
            config.GetValue("Name", out string name);
            config.GetValue("Missing", out string missing);
            Assert.Equal("two", name);
            Assert.Equal("", missing);
        }

        [Fact]
        public void LogSettingsSetLevelAndFlagsFromAFile()
        {
            var savedLevel = LogManager.LogLevel;
            var savedFlags = LogManager.DebugFlags;
            try
            {
                string path = Path.Combine(dir, "log.config");
                File.WriteAllText(path, "<configuration><appSettings><add key=\"LogLevel\" value=\"debug\" /><add key=\"DebugFlags\" value=\"0x8001\" /></appSettings></configuration>");
                LogManager.LogLevel = LogLevel.Error;
                LogManager.DebugFlags = 0;
                new DebugLogSettings().LoadLogSettings(path);
                Assert.Equal(LogLevel.Debug, LogManager.LogLevel);
                Assert.Equal(0x8001ul, LogManager.DebugFlags);

                File.WriteAllText(path, "<configuration><appSettings><add key=\"DebugFlags\" value=\"12\" /></appSettings></configuration>");
                new DebugLogSettings().LoadLogSettings(path);
                Assert.Equal(LogLevel.Debug, LogManager.LogLevel);
                Assert.Equal(12ul, LogManager.DebugFlags);

                File.WriteAllText(path, "<configuration><appSettings /></configuration>");
                new DebugLogSettings().LoadLogSettings(path);
                new DebugLogSettings().LoadLogSettings(Path.Combine(dir, "missing.config"));
                Assert.Equal(LogLevel.Debug, LogManager.LogLevel);
                Assert.Equal(12ul, LogManager.DebugFlags);
            }
            finally
            {
                LogManager.LogLevel = savedLevel;
                LogManager.DebugFlags = savedFlags;
            }
        }
    }

    public class PlatformInfoTests
    {
        [Theory]
        [InlineData("22.04", 22, 4, 0)]
        [InlineData("12.3.7", 12, 3, 7)]
        [InlineData("10.1.2.9", 10, 1, 9)]
        [InlineData("Unknown", 10, 0, 0)]
        public void VersionStringIsParsed(string text, int major, int minor, int build)
        {
            var info = new EvvorioPlatformInfoLinux { PlatformVersionAsString = text };
            Assert.Equal(new Version(major, minor, build), info.PlatformVersion);
        }

        [Fact]
        public void PlatformIdFromMajorAndMinor()
        {
            Assert.Equal(0xE005, new EvvorioPlatformInfoLinux { PlatformVersionAsString = "10.5" }.PlatformID);
            Assert.Equal(0xE100, new EvvorioPlatformInfoLinux { PlatformVersionAsString = "11.0" }.PlatformID);
            Assert.Equal(0xE11F, new EvvorioPlatformInfoLinux { PlatformVersionAsString = "12.40" }.PlatformID);
        }

        [Fact]
        public void ClientUniqueCodeIsStablePerInstance()
        {
            var one = new EvvorioPlatformInfoLinux();
            Assert.Equal(one.ClientUniqueCode, one.ClientUniqueCode);
            Assert.True(one.ClientUniqueCode.Length >= 30);
            Assert.NotEqual(one.ClientUniqueCode, new EvvorioPlatformInfoLinux().ClientUniqueCode);
        }

        [Fact]
        public void GlobalHandlerDescribesThisMachine()
        {
            IEvvorioPlatformInfoHandler handler = EvvorioPlatformInfo.Global.Handler;
            Assert.Same(handler, EvvorioPlatformInfo.Global.Handler);
            Assert.Equal(Environment.MachineName, handler.MachineName);
            Assert.Equal(new EvvorioPlatformInfoLinux().PlatformID, handler.PlatformID);
            Assert.Contains($"PRETTY_NAME=\"{handler.PlatformName}\"", File.ReadAllText("/etc/os-release"));
            Assert.DoesNotContain("127.0.0.1", handler.IPv4Address);

            handler.GetConnectionNegotiatorEncryptionKeyLengths(out uint min, out uint max, out uint desired);
            Assert.Equal((2048u, 2048u, 2048u), (min, max, desired));
        }
    }

    public class UtilityTests
    {
        [Fact]
        public void CommandLineSwitchesAndValues()
        {
            var cmd = new CommandLine(new[] { "stray", "-a", "v", "--flag", "-q", "'quoted value'", "-a", "second", "-last" });
            Assert.Equal("v", cmd["a"]);
            Assert.Equal("true", cmd["flag"]);
            Assert.Equal("quoted value", cmd["q"]);
            Assert.Equal("true", cmd["LAST"]);
            Assert.Null(cmd["stray"]);
        }

        [Fact]
        public void WireReadsAreLittleEndian()
        {
            byte[] data = { 0xFF, 0x34, 0x12, 0x78, 0x56, 0x34, 0xF2 };
            Assert.Equal(0x1234, WireUtilities.ReadWordData(data, 1));
            Assert.Equal(0xF2345678u, WireUtilities.ReadDWordData(data, 3));
        }

        [Fact]
        public void DirectoryWritableCheck()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Assert.True(Utilities.IsDirectoryWritableNoThrow(Path.Combine(dir, "new")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "new")));

            File.WriteAllText(Path.Combine(dir, "file"), "");
            Assert.False(Utilities.IsDirectoryWritableNoThrow(Path.Combine(dir, "file", "sub")));
        }
    }
}
