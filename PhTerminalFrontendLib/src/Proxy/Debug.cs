using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy
{
    internal static class Debug
    {
        #region Log Class
        public static Logger Log = new("PhTerminalFrontendLib");
        #endregion
    }
}
