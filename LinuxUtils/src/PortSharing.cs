/*
 * Shares a server's port number between processes of one user through a file in a private folder.
 * WriteSharedPort stores it, ReadSharedPort reads it back and ClearSharedPort deletes it.
 */
using System;
using System.IO;

namespace LinuxUtils
{
    public class PortSharing
    {
        /// <summary>
        /// A folder of the server's own user that no other user can write: /run/com.brisarix for
        /// root, ~/.local/share/com.brisarix for others.
        /// </summary>
        private static string PortFileFolder => User.IsRoot ? Path.Combine("/", "run", Dirs.AppName) : Path.Combine(Dirs.Home, ".local", "share", Dirs.AppName);
        private static string PortFilePath => Path.Combine(PortFileFolder, "phd_server_port");

        public static void WriteSharedPort(int port)
        {
            // Mode 700 is set only if this call creates the folder.
            Dirs.MakeSureDirectoryExistsAndHasPermissions(PortFileFolder, "700");
            File.WriteAllText(PortFilePath, port.ToString());
            if (OperatingSystem.IsLinux())
            {
                // Leaves the port file readable and writable by its owner only.
                File.SetUnixFileMode(PortFilePath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
        }

        public static int ReadSharedPort()
        {
            // A missing file or content that is not an integer, such as "abc", yields 0.
            if (File.Exists(PortFilePath) && int.TryParse(File.ReadAllText(PortFilePath), out var port))
            {
                return port;
            }
            return 0;
        }

        public static void ClearSharedPort()
        {
            if (File.Exists(PortFilePath))
            {
                File.Delete(PortFilePath);
            }
        }
    }
}
