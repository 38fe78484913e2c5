/*
 * Looks up Unix accounts through libc getpwnam and getgrnam and copies the needed fields out of
 * the returned native records into managed values. GetUserID, GetGroupID and GetUserInfo each
 * throw ArgumentException when the lookup returns a null pointer. Each reads the record
 * immediately, because libc may reuse that storage on the next lookup.
 */
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

public static class ProcessApi {
	[DllImport("libc", SetLastError = true)]
	public static extern int waitpid(int pid, out int status, int options);

	[DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
	public static extern IntPtr getpwnam(string name);

	[DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
	public static extern IntPtr getgrnam(string name);

	public const int STDIN_FILENO = 0;
	public const int STDOUT_FILENO = 1;
	public const int STDERR_FILENO = 2;

	// waitpid options
	public const int WNOHANG = 1;
	public const int WUNTRACED = 2;

	// Status codes
	public const int SUCCESS = 0;

	// utility
	public static uint GetUserID(string username) {
		IntPtr passwdPtr = getpwnam(username);
		if (passwdPtr == IntPtr.Zero)
			throw new ArgumentException($"User '{username}' not found");
		var passwd = Marshal.PtrToStructure<passwd>(passwdPtr);
		return passwd.pw_uid;
	}

	public static uint GetGroupID(string groupname) {
		IntPtr groupPtr = getgrnam(groupname);
		if (groupPtr == IntPtr.Zero)
			throw new ArgumentException($"Group '{groupname}' not found");

		var group = Marshal.PtrToStructure<group>(groupPtr);
		return group.gr_gid;
	}

	// Define passwd structure for user information
	[StructLayout(LayoutKind.Sequential)]
	public struct passwd {
		/// <summary>
		/// Field order and types mirror the native passwd record, so PtrToStructure places uid, gid
		/// and the string pointers at the right offsets; reordering these fields breaks every
		/// lookup.
		/// </summary>
		public IntPtr pw_name;
		public IntPtr pw_passwd;
		public uint pw_uid;
		public uint pw_gid;
		public IntPtr pw_gecos;
		public IntPtr pw_dir;
		public IntPtr pw_shell;
    }

	// Define group structure for group information
	[StructLayout(LayoutKind.Sequential)]
	public struct group {
		public IntPtr gr_name;
		public IntPtr gr_passwd;
		public uint gr_gid;
		public IntPtr gr_mem;
    }

	/// <summary>
	/// Builds KEY=VALUE strings from the current process environment, for example PATH=/usr/bin,
	/// into an array sized from the dictionary count.
	/// </summary>
	private static string[] GetCurrentEnvironment() {
		// Get current environment variables
		var envVars = System.Environment.GetEnvironmentVariables();
		var envStrings = new string[envVars.Count];
		int i = 0;
		foreach (System.Collections.DictionaryEntry entry in envVars) {
			envStrings[i++] = $"{entry.Key}={entry.Value}";
		}
		return envStrings;
	}

	public static (string username, uint uid, uint gid, string Home, string Shell) GetUserInfo(string username) {
		IntPtr passwdPtr = getpwnam(username);
		if (passwdPtr == IntPtr.Zero)
			throw new ArgumentException($"User '{username}' not found");

		var passwd = Marshal.PtrToStructure<passwd>(passwdPtr);
		// The name stored in the record replaces the input name. A null name pointer falls back to
		// the input, and a null home or shell becomes an empty string.
		string resolvedUsername = Marshal.PtrToStringAnsi(passwd.pw_name) ?? username;
		string home = Marshal.PtrToStringAnsi(passwd.pw_dir) ?? "";
		string shell = Marshal.PtrToStringAnsi(passwd.pw_shell) ?? "";
		return (resolvedUsername, passwd.pw_uid, passwd.pw_gid, home, shell);
	}
}
