using System;
using System.IO;
using LinuxUtils;
using Xunit;

namespace Tests
{
    public class LinuxUtilsTests
    {
        static readonly string PortFile = User.IsRoot ? "/run/com.brisarix/phd_server_port" : Path.Combine(Dirs.Home, ".local/share/com.brisarix/phd_server_port");

        [Fact]
        public void SharedPortIsWrittenReadAndCleared()
        {
            PortSharing.WriteSharedPort(51234);
            Assert.Equal(51234, PortSharing.ReadSharedPort());
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(PortFile));
            // No other user can put a file of theirs in its place.
            Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(Path.GetDirectoryName(PortFile)) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));

            PortSharing.ClearSharedPort();
            Assert.False(File.Exists(PortFile));
            Assert.Equal(0, PortSharing.ReadSharedPort());

            File.WriteAllText(PortFile, "not a port");
            Assert.Equal(0, PortSharing.ReadSharedPort());
            PortSharing.ClearSharedPort();
        }

        [Fact]
        public void DirsFollowTheCurrentUser()
        {
            if (User.IsRoot)
            {
                Assert.Equal("/var/log/com.brisarix", Dirs.LogsDirectory);
                Assert.Equal("/etc/com.brisarix", Dirs.LogConfigDirectory);
            }
            else
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                Assert.Equal(Path.Combine(home, ".local/share/com.brisarix/logs"), Dirs.LogsDirectory);
                Assert.Equal(Path.Combine(home, ".config/com.brisarix"), Dirs.LogConfigDirectory);
            }
            Assert.Equal("/etc/com.brisarix", Dirs.SystemLogConfigDirectory);
        }

        [Fact]
        public void PermissionsAreSetOnlyOnANewDirectory()
        {
            string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "made");
            Dirs.MakeSureDirectoryExistsAndHasPermissions(dir, "700");
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(dir));

            Dirs.MakeSureDirectoryExistsAndHasPermissions(dir, "755");
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(dir));
        }
    }
}
