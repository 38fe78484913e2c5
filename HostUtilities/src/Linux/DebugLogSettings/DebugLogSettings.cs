/*
 * Loads log settings from a file path into the process-wide LogManager level and debug flags.
 */
using System;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Linux.DebugLogSettings
{
    public partial class DebugLogSettings
    {
        public DebugLogSettings() { }

        public void LoadLogSettings(String path)
        {
            // Starting from the current values means anything ReadLogConfig leaves untouched is
            // written back unchanged.
            LogLevel l = LogManager.LogLevel;
            UInt64 f = LogManager.DebugFlags;

            ReadLogConfig(path, ref l, ref f);

            LogManager.LogLevel = l;
            LogManager.DebugFlags = f;
        }
    }
}
