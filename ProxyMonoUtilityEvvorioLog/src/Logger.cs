using System;

namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// One per module (each part's Proxy.Debug.Log). Filters by LogManager's level and debug flags
  /// and hands the line, with the calling thread's id, to the file logger opened for the module.
  /// </summary>
  public class Logger
  {
    public const ulong LOGS_HOST_APP = 32768;

    private readonly string _module;
    private readonly IEvvorioLog _log;

    public Logger(string module)
    {
      _module = module;
      _log = new LinuxFileLogger(module);
    }

    internal void Write(LogLevel level, ulong flags, string prefix, string format, object[] arguments)
    {
      if (!IsEnabled(level, flags))
      {
        return;
      }

      // The line is formatted here, so the prefix and a message without arguments are written as
      // they are, braces included.
      string line = prefix + (arguments.Length == 0 ? format : string.Format(format, arguments));
      int threadId = Environment.CurrentManagedThreadId;
      switch (level)
      {
        case LogLevel.Error: _log.WriteError(_module, threadId, "{0}", line); break;
        case LogLevel.Warning: _log.WriteWarning(_module, threadId, "{0}", line); break;
        case LogLevel.Info: _log.WriteInfo(_module, threadId, "{0}", line); break;
        default: _log.WriteDebug(_module, threadId, "{0}", line); break;
      }
    }

    internal void WriteException(ulong flags, Exception ex)
    {
      if (IsEnabled(LogLevel.Error, flags))
      {
        _log.WriteException(_module, Environment.CurrentManagedThreadId, ex);
      }
    }

    private static bool IsEnabled(LogLevel level, ulong flags)
    {
      if (level > LogManager.LogLevel)
      {
        return false;
      }

      // Errors, warnings and exceptions are written whatever their flags.
      return level < LogLevel.Info || flags == 0 || (LogManager.DebugFlags & flags) != 0;
    }
  }
}
