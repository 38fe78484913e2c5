using Proxy.Mono.Utility;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal enum CsiResult
    {
        Success,       // Valid CSI, parsed into entities (like request then parameters)
        Incomplete,    // Need more bytes
        Invalid        // Not a valid CSI, literal byte(s) flushed by Flush
    }

    /// <summary>
    /// Marks whether a parsed CSI entity is a symbol or a numeric parameter.
    /// </summary>
    internal enum EntityType {
        Symbol,
        Number
    }
}
