using System.Runtime.InteropServices;
using System.IO;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// Start is asynchronous but Stop is synchronous; ClientStream is the end custom applications
    /// read from and write to.
    /// </summary>
    internal interface ITerminalFrontend
    {
        /// <summary>
        /// Method called to start the terminal frontend.
        /// </summary>
        /// <param name="config">Server configuration</param>
        Task Start(TerminalConfiguration config);

        /// <summary>
        /// A stream to out custom C# applications
        /// </summary>
        Stream ClientStream { get; }

        /// <summary>
        /// Method called to stop the terminal frontend.
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// data on Read is passed by ref as a SafeArray of bytes for COM interop, so the callee can
    /// hand back a new array; the passed array can be empty.
    /// </summary>
    public interface IDOTNETTerminalFrontend
    {
        /// <summary>
        ///  These options make sense after linux termial has been clonfigured.
        /// </summary>
        /// <param name="consoleUser">Linux user id. If other than 0 it will be mapped a user in WSL shell (opposette to root).</param>
        /// <param name="terminalWidth">Initial terminal width.</param>
        /// <param name="terminalHeight">Initial terminal height.</param>
        /// <param name="canBeSystem">Indicates whether the linux user can access system accounts.</param>
        void Start(ulong consoleUser, int terminalWidth, int terminalHeight, bool canBeSystem);

        void Stop();

        /// <summary>
        /// Read data from stderr/stdout channels of terminal.
        /// </summary>
        /// <param name="data">Placeholder. Has to be byte[0]</param>
        /// <param name="offset">0-index offset into the output buffer.</param>
        /// <param name="count">Number of bytes to read.</param>
        /// <returns>Number of bytes read.</returns>
        int Read([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] ref byte[] data, int offset, int count);

        /// <summary>
        /// Write to stdin of the terminal.
        /// </summary>
        /// <param name="data">Input buffer</param>
        /// <param name="offset">0-index offset into the input buffer.</param>
        /// <param name="count">Number of bytes to write.</param>
        void Write(
            byte[] data,
            int offset,
            int count);
    }
}
