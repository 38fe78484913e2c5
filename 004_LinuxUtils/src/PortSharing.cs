using System;
using System.IO;

namespace LinuxUtils
{
    public class PortSharing
    {
        private const string PortFilePath = "/tmp/phd_server_port";

        /// <summary>
        /// Overwrites any earlier port; on Linux the file is then limited to owner read and write.
        /// </summary>
        public static void WriteSharedPort(int port)
        {
            File.WriteAllText(PortFilePath, port.ToString());
            if (OperatingSystem.IsLinux())
            {
                File.SetUnixFileMode(PortFilePath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
        }

        public static int ReadSharedPort()
        {
            // Returns 0 when the file is missing or its text is not an integer.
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
