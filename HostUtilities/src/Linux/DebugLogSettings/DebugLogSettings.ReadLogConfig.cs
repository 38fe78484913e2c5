using System;
using System.Globalization;
using System.IO;
using Proxy.Mono.Utility.EvvorioConfig;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Linux.DebugLogSettings
{
    public partial class DebugLogSettings
    {
        /// <summary>
        /// The file is appSettings XML: key "LogLevel" holds a LogLevel name, key "DebugFlags" a
        /// decimal or 0x-hex number. A missing file or key leaves that value as it was.
        /// </summary>
        private void ReadLogConfig(string path, ref LogLevel level, ref UInt64 flags)
        {
            var config = new EvvorioConfigLinuxOnDisk(Path.GetFileName(path), Path.GetDirectoryName(path), readOnly: true);

            config.GetValue("LogLevel", out string levelText);
            if (levelText != null)
            {
                level = Enum.Parse<LogLevel>(levelText, true);
            }

            config.GetValue("DebugFlags", out string flagsText);
            if (flagsText != null)
            {
                flags = flagsText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? UInt64.Parse(flagsText.Substring(2), NumberStyles.HexNumber)
                    : UInt64.Parse(flagsText);
            }
        }
    }
}
