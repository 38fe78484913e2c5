/*
 * Tracks started processes in a list that exists only from Initialize until Shutdown, so
 * AddProcess and Shutdown need Initialize first.
 */
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using static Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux.ProcessApi;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

internal class ProcessManager {
	private List<Process>? Processes;

	public void Initialize() {
		Processes = new List<Process>();
	}

	public void AddProcess(Process process) {
		// Processes that have already exited are not tracked, so Shutdown does not dispose them.
		if (process.DotNetProcess.HasExited)
			return;
		Processes!.Add(process);
	}

	public void Shutdown() {
		foreach (var process in Processes!) {
			process.Dispose();
		}
		Processes = null;
	}

	public void Restart() {
		Shutdown();
		Initialize();
	}
}
