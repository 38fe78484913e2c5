/*
 * Pairs a .NET process handle with a separately supplied process id and releases the handle once,
 * on explicit disposal or finalization.
 */
using System;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    internal sealed class Process : IDisposable
    {
        private bool disposedValue;
        public Process(System.Diagnostics.Process process, int processId)
        {
            DotNetProcess = process;
            ProcessId = processId;
        }

        public int ProcessId { get; }
        public System.Diagnostics.Process DotNetProcess { get; set; }

        private void Dispose(bool disposing)
        {
            // The flag keeps repeated Dispose calls from closing the handle twice.
            if (!disposedValue)
            {
                    DotNetProcess.Close();
                    DotNetProcess.Dispose();

                disposedValue = true;
            }
        }

        /// <summary>
        /// The disposing argument is not checked, so this path also closes the wrapped process.
        /// </summary>
        ~Process()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal, the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
