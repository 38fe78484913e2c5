using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using static Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux.ProcessApi;


namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

internal class LinuxTerminal {
    ProcessManager ProcMgr;
    public LinuxTerminal(ProcessManager procMgr) {
        ProcMgr = procMgr;
    }

    public async Task StartAsUser(string commandLine, int width, int height, Stream clientStream, ITerminalImpersonation impersonation, CancellationToken cancellationToken) {
        using var pseudoConsole = PseudoConsole.Create((UInt16)width, (UInt16)height, (LinuxImpersonation)impersonation);
        using var process = ProcessFactory.StartAsUser(pseudoConsole, commandLine, (LinuxImpersonation)impersonation);
        ProcMgr.AddProcess(process);

        // Create a cancellation token source for coordinating termination
        using var cancellationTokenSource = new CancellationTokenSource();
        using var cancellationRegistration = cancellationToken.Register(() => cancellationTokenSource.Cancel());

        // Copy from child process (pseudoConsole -> pipe)
        var pipeToOutputTask = Task.Run(async () => {
            await CopyFdToOutput(pseudoConsole.masterFd, clientStream, cancellationTokenSource.Token);
        });

        // Copy from client to child process (pipe -> pseudoConsole)
        var pipeToInputTask = Task.Run(async () => {
            await CopyInputToFd(clientStream, pseudoConsole.masterFd, cancellationTokenSource.Token);
        });

        // Set up process exit monitoring
        var processExitTask = Task.Run(() => {
            try {
                process.DotNetProcess.WaitForExit();
            } catch (Exception e) {
                Log.WriteError("Process wait for exit exception:");
                Log.WriteException(e);
            }
        });

        // Wait for either process exit or pipe task completion
        await Task.WhenAny(pipeToOutputTask, pipeToInputTask, processExitTask);

        // Give the output copy a short time to finish
        try {
            await Task.WhenAny(pipeToOutputTask, Task.Delay(2000, cancellationTokenSource.Token));
        } catch (TaskCanceledException) { }

        cancellationTokenSource.Cancel();
        // The copies end on the cancellation; the pseudo console is closed only after them
        await Task.WhenAll(pipeToOutputTask, pipeToInputTask);

        // Ensure process is terminated and wait for cleanup
        if (!process.DotNetProcess.HasExited) {
            try {
                process.DotNetProcess.CloseMainWindow();
                if (!process.DotNetProcess.WaitForExit(1000)) {
                    process.DotNetProcess.Kill();
                    process.DotNetProcess.WaitForExit();
                }
            } catch (Exception e) {
                Log.WriteError("Process exit exception:");
                Log.WriteException(e);
            }
        }

        // Read the exit code of the finished process
        if (process.DotNetProcess.HasExited) {
            int exitCode = process.DotNetProcess.ExitCode;
        }
    }

    // Linux-specific native functions for reading from file descriptors
    private static class LibC {
        [DllImport("libc", SetLastError = true)]
        public static extern int read(int fd, byte[] buf, int count);

        [DllImport("libc", SetLastError = true)]
        public static extern int write(int fd, ref byte buf, int count);

        // Manually define struct pollfd (8 bytes)
        [StructLayout(LayoutKind.Sequential)]
        public struct PollFd {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        public static extern int poll(ref PollFd fds, uint nfds, int timeout);

        // File status flags and constants
        public const int EINTR = 4;
        public const int EAGAIN = 11;
        public const int EWOULDBLOCK = 11;

        // poll flags
        public const short POLLIN = 0x0001;
        public const short POLLERR = 0x0008;
        public const short POLLHUP = 0x0010;
        public const short POLLNVAL = 0x0020;
    }

    // Linux-specific method to copy from file descriptor to stream with Unix-optimized async I/O
    public async Task CopyFdToOutput(int fd, Stream clientStream, CancellationToken cancellationToken = default) {
        try {
            byte[] buffer = new byte[4096];
            while (!cancellationToken.IsCancellationRequested) {
                // Wait for data to be available using poll
                if (!await WaitForReadableAsync(fd, cancellationToken))
                    break;

                int bytesRead = LibC.read(fd, buffer, 4096);

                if (bytesRead == 0)
                    break; // EOF
                else if (bytesRead > 0) {
                    await clientStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    await clientStream.FlushAsync(cancellationToken);
                } else {
                    // Error occurred
                    int errno = Marshal.GetLastPInvokeError();
                    switch (errno) {
                        // Interrupted by signal, retry
                        case LibC.EINTR:
                            continue;
                        // Should not happen with blocking I/O, but just in case
                        case LibC.EAGAIN:
                            continue;
                    }

                    break;
                }
            }
        } catch (OperationCanceledException) {
            // Normal cancellation
        } catch (Exception e) {
            Log.WriteError("CopyFdToOutput exception:");
            Log.WriteException(e);
        }
    }

    // Unix-optimized method to wait for file descriptor to be readable
    private async Task<bool> WaitForReadableAsync(int fd, CancellationToken cancellationToken) {
        // For Unix systems, we can use poll for better performance
        return await Task.Run(() => {
            var pollfd = new LibC.PollFd {
                fd = fd,
                events = LibC.POLLIN,
                revents = 0
            };

            while (!cancellationToken.IsCancellationRequested) {
                int pollResult = LibC.poll(ref pollfd, 1, 100); // 100ms timeout

                if (pollResult > 0) {
                    if ((pollfd.revents & LibC.POLLIN) != 0) {
                        return true; // Data available for reading
                    } else if ((pollfd.revents & (LibC.POLLERR | LibC.POLLNVAL)) != 0) {
                        return false; // Error
                    } else if ((pollfd.revents & LibC.POLLHUP) != 0) {
                        return true; // EOF
                    }
                } else if (pollResult == 0) {
                    // Timeout, continue polling
                    continue;
                } else {
                    int errno = Marshal.GetLastPInvokeError();
                    if (errno == LibC.EINTR)
                        continue; // Interrupted, retry
                    return false; // Error
                }
            }

            return false; // Cancelled
        }, cancellationToken);
    }

    // Linux-specific method to copy from stream to file descriptor with Unix-optimized async I/O
    public async Task CopyInputToFd(Stream clientStream, int fd, CancellationToken cancellationToken = default) {
        try {
            byte[] buffer = new byte[4096];
            while (true) {
                int bytesRead = await clientStream.ReadAsync(buffer, 0, 4096, cancellationToken);
                if (bytesRead == 0)
                    break; // EOF

                // Write to file descriptor using Unix-optimized method
                int totalWritten = 0;
                while (totalWritten < bytesRead) {
                    int written = LibC.write(fd, ref buffer[totalWritten], bytesRead - totalWritten);
                    if (written < 0) {
                        // Check for EINTR (interrupted by signal)
                        if (Marshal.GetLastPInvokeError() == LibC.EINTR)
                            continue; // Retry without incrementing totalWritten
                        else {
                            Log.WriteError("CopyInputToFd write error: {0}", Marshal.GetLastPInvokeError());
                            return; // Other error, stop copying
                        }
                    } else
                        totalWritten += written;
                }
            }
        } catch (Exception e) {
            Log.WriteError("CopyInputToFd exception:");
            Log.WriteException(e);
        }
    }

    // Helper method for Linux child process exit detection
    private static AutoResetEvent WaitForExit(Process process) {
        var waitHandle = new AutoResetEvent(false);

        var safeHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.ProcessId, false);
        waitHandle.SafeWaitHandle = safeHandle;

        return waitHandle;
    }

    Utility.EvvorioLog.InstanceLogger instanceLogger;
    private Utility.EvvorioLog.InstanceLogger Log => instanceLogger ??= new Utility.EvvorioLog.InstanceLogger(Debug.Log, this);
}
