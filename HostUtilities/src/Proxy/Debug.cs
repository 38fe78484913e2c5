/*
 * Provides the shared HostUtilities logger that instance loggers elsewhere wrap.
 */
using Proxy.Mono.Utility.EvvorioLog;
namespace Proxy
{
    internal static class Debug
    {
        public static Logger Log = new Logger("HostUtilities");
    }
}
