using System.Threading.Tasks;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// Width and height can change while the distro runs, so read them when needed instead of
    /// caching them.
    /// </summary>
    internal interface ITerminalServices
    {
        /// <summary>
        /// Gets single character input. Used for registration requests (files) as well
        /// as other processes (under PRoot).
        /// </summary>
        Task<char> GetChar();

        /// <summary>
        /// Sends output to the terminal.
        /// </summary>
        Task WriteOutput(string text);


        /// <summary>
        /// Width of the terminal in which distro opperates.
        /// Can dynamically change.
        /// </summary>
        int TerminalWidth { get; }

        /// <summary>
        /// Height of the terminal in which distro opperates.
        /// Can dynamically change.
        /// </summary>
        int TerminalHeight { get; }
    }
}
