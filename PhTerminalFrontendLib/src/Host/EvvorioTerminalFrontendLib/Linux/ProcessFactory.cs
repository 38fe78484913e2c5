/*
 * Starts the prxptyhelper program, with the user's home as the working directory and stdout
 * redirected. The program is taken from the assembly's directory, or from the current directory
 * when no assembly location is known. Throws when Process.Start returns null; otherwise wraps the
 * started process together with its id.
 */
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using static Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux.ProcessApi;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

internal static class ProcessFactory {
	internal static Process StartAsUser(PseudoConsole pty, string command, LinuxImpersonation imp) {
		// The helper arguments begin with the slave pty path, uid and gid, so /dev/pts/3, 1000,
		// 1000 and bash give "/dev/pts/3 1000 1000 bash".
		command = $"{pty.slaveName} {imp.Uid} {imp.Gid} {command}";
		var assemblyLocation = Assembly.GetExecutingAssembly().Location;
		
		// Check if location is empty and use current directory as fallback
		string directory;
		if (!string.IsNullOrEmpty(assemblyLocation)) {
			directory = Path.GetDirectoryName(assemblyLocation) ?? Environment.CurrentDirectory;
		} else {
			directory = Environment.CurrentDirectory;
		}
		
		var dotnetProgram = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(directory, "prxptyhelper"), command) {
			RedirectStandardOutput = true,
			UseShellExecute = false,
			WorkingDirectory = imp.Home
		});

		if (dotnetProgram == null) {
			throw new InvalidOperationException("Failed to start prxptyhelper process");
		}

		return new Process(dotnetProgram, dotnetProgram.Id);
	}
}
