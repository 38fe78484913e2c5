namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// Ordered from least to most verbose, so a line is dropped when its level is greater than the
  /// current one.
  /// </summary>
  public enum LogLevel
  {
    None,
    Error,
    Warning,
    Info,
    Debug
  }

  /// <summary>
  /// How detailed a debug line is.
  /// </summary>
  public enum VerbosityLevel
  {
    HIGH
  }

  public static class DBG
  {
    public static string LogLevelToString(LogLevel level)
    {
      return level.ToString();
    }
  }
}
