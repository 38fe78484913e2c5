using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using static Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux.PseudoConsoleApi;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

internal sealed class PseudoConsole : IDisposable {
    public int masterFd { get; }
    public int slaveFd { get; }
    public string slaveName { get; }

    private PseudoConsole(int master, int slave, string name) {
        this.masterFd = master;
        this.slaveFd = slave;
        this.slaveName = name;
    }

    internal static PseudoConsole Create(UInt16 width, UInt16 height, LinuxImpersonation imp) {
        int result = CreatePtyPair(out var masterFd, out var slaveFd, out var slaveName, height, width, imp.Uid, imp.Gid);
        if (result != 0)
            throw new InvalidOperationException("Could not create pseudo console. Error Code " + result.ToString());
        return new PseudoConsole(masterFd, slaveFd, slaveName);
    }
    public void Dispose() {
        close(slaveFd);
        close(masterFd);
    }
}

internal static class PseudoConsoleApi {
    [DllImport("libc", SetLastError = true)]
    public static extern int posix_openpt(int flags);

    [DllImport("libc", SetLastError = true)]
    public static extern int grantpt(int fd);

    [DllImport("libc", SetLastError = true)]
    public static extern int unlockpt(int fd);

    [DllImport("libc", SetLastError = true)]
    public static extern IntPtr ptsname(int fd);

    [DllImport("libc", SetLastError = true)]
    public static extern int ptsname_r(int fd, StringBuilder buf, int buflen);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int open(string pathname, int flags);

    [DllImport("libc", SetLastError = true)]
    public static extern int close(int fd);

    // Use struct instead of reference type for ioctl parameter
    [StructLayout(LayoutKind.Sequential)]
    public struct WinSize {
        public ushort ws_row;
        public ushort ws_col;
        public ushort ws_xpixel;
        public ushort ws_ypixel;

        public WinSize(ushort rows, ushort cols) {
            ws_row = rows;
            ws_col = cols;
            ws_xpixel = 0;
            ws_ypixel = 0;
        }
    }

    [DllImport("libc", SetLastError = true)]
    public static extern int ioctl(int fd, uint request, ref WinSize argp);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int chown(string pathname, uint owner, uint group);

    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int chmod(string pathname, uint mode);

    [DllImport("libc")]
    private static extern IntPtr __errno_location();

    // Open flags
    public const int O_RDWR = 0x0002;
    public const int O_NOCTTY = 0x0100;
    public const int O_RDONLY = 0x0000;
    public const int O_WRONLY = 0x0001;

    // Error codes
    public const int INVALID_FD = -1;

    // ioctl requests
    public const uint TIOCGWINSZ = 0x5413;
    public const uint TIOCSWINSZ = 0x5414;

    // File permissions
    public const uint S_IRUSR = 0x0100;  // Owner read
    public const uint S_IWUSR = 0x0080;  // Owner write
    public const uint S_IRGRP = 0x0020;  // Group read
    public const uint S_IWGRP = 0x0010;  // Group write
    public const uint S_IROTH = 0x0004;  // Others read
    public const uint S_IWOTH = 0x0002;  // Others write

    /// <summary>
    /// Gets the slave pty name from the master file descriptor
    /// </summary>
    public static string? GetSlavePtyName(int masterFd) {
        var sb = new StringBuilder(256);

        if (ptsname_r(masterFd, sb, sb.Capacity) == 0) {
            return sb.ToString();
        }

        // Fallback to non-reentrant version
        IntPtr ptr = ptsname(masterFd);
        if (ptr != IntPtr.Zero) {
            return Marshal.PtrToStringAnsi(ptr);
        }

        return null;
    }

    /// <summary>
    /// Gets the errno value using the proper errno location function
    /// </summary>
    private static int GetErrno() {
        // Get the address of errno and read its value
        IntPtr errnoPtr = __errno_location();
        return Marshal.ReadInt32(errnoPtr);
    }

    /// <summary>
    /// Creates a PTY pair - master and slave file descriptors
    /// </summary>
    /// <param name="masterFd">Output parameter for master file descriptor</param>
    /// <param name="slaveFd">Output parameter for slave file descriptor</param>
    /// <param name="slaveName">Output parameter for slave pty name</param>
    /// <param name="rows">Initial terminal rows</param>
    /// <param name="cols">Initial terminal columns</param>
    /// <param name="uid">User ID for the slave PTY</param>
    /// <param name="gid">Group ID for the slave PTY</param>
    /// <returns>0 if successful, error number if failed</returns>
    public static int CreatePtyPair(out int masterFd, out int slaveFd, out string? slaveName, ushort rows = 24, ushort cols = 80, uint uid = 0, uint gid = 0) {
        masterFd = INVALID_FD;
        slaveFd = INVALID_FD;
        slaveName = null;
        // Open master PTY
        masterFd = posix_openpt(O_RDWR | O_NOCTTY);
        if (masterFd == INVALID_FD) {
            return GetErrno();
        }

        // Grant access to slave PTY
        if (grantpt(masterFd) != 0) {
            close(masterFd);
            masterFd = INVALID_FD;
            return GetErrno();
        }

        // Unlock slave PTY
        if (unlockpt(masterFd) != 0) {
            close(masterFd);
            masterFd = INVALID_FD;
            return GetErrno();
        }

        // Get slave PTY name
        slaveName = GetSlavePtyName(masterFd);
        if (slaveName == null) {
            close(masterFd);
            masterFd = INVALID_FD;
            return GetErrno();
        }

        // Change ownership of slave PTY if needed
        if (uid != 0 || gid != 0) {
            if (chown(slaveName, uid, gid) != 0) {
                close(masterFd);
                masterFd = INVALID_FD;
                return GetErrno();
            }

            // Set proper permissions (read/write for owner and group)
            uint mode = S_IRUSR | S_IWUSR | S_IRGRP | S_IWGRP;
            if (chmod(slaveName, mode) != 0) {
                close(masterFd);
                masterFd = INVALID_FD;
                return GetErrno();
            }
        }

        // Open slave PTY
        slaveFd = open(slaveName, O_RDWR);
        if (slaveFd == INVALID_FD) {
            close(masterFd);
            masterFd = INVALID_FD;
            return GetErrno();
        }

        SetPtySize(masterFd, rows, cols);

        return 0;
    }

    /// <summary>
    /// Sets the terminal window size for a PTY file descriptor
    /// </summary>
    /// <param name="fd">PTY file descriptor (usually master)</param>
    /// <param name="rows">Number of rows</param>
    /// <param name="cols">Number of columns</param>
    /// <returns>True if successful</returns>
    public static bool SetPtySize(int fd, ushort rows, ushort cols) {
        var winSize = new WinSize(rows, cols);
        return ioctl(fd, TIOCSWINSZ, ref winSize) == 0;
    }

    /// <summary>
    /// Gets the terminal window size for a PTY file descriptor
    /// </summary>
    /// <param name="fd">PTY file descriptor</param>
    /// <param name="rows">Output parameter for rows</param>
    /// <param name="cols">Output parameter for columns</param>
    /// <returns>True if successful</returns>
    public static bool GetPtySize(int fd, out ushort rows, out ushort cols) {
        var winSize = new WinSize();
        bool success = ioctl(fd, TIOCGWINSZ, ref winSize) == 0;

        rows = winSize.ws_row;
        cols = winSize.ws_col;

        return success;
    }
}
