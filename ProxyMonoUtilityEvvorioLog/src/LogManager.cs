using System;

namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// Process-wide filter applied by every Logger before a line reaches the file logger.
  /// </summary>
  public static class LogManager
  {
    public static LogLevel LogLevel { get; set; } = LogLevel.Info;

    /// <summary>
    /// A flagged Info or Debug line is written only when one of its flags is set here.
    /// </summary>
    public static UInt64 DebugFlags { get; set; } = 0;
  }
}
