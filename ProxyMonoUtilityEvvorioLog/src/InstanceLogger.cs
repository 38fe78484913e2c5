using System;

namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// Writes through a module's Logger, tagging each line with the object it logs for.
  /// </summary>
  public class InstanceLogger
  {
    private readonly Logger _logger;
    private readonly string _tag;

    public InstanceLogger(Logger logger, object instance)
    {
      _logger = logger;
      _tag = $"{instance.GetType().Name}[{instance.GetHashCode():x8}] ";
    }

    public void WriteInfo(string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Info, 0, _tag, format, arguments);
    }

    public void WriteInfo(ulong flags, string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Info, flags, _tag, format, arguments);
    }

    public void WriteError(string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Error, 0, _tag, format, arguments);
    }

    public void WriteError(ulong flags, string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Error, flags, _tag, format, arguments);
    }

    public void WriteWarning(string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Warning, 0, _tag, format, arguments);
    }

    public void WriteDebug(string message)
    {
      _logger.Write(LogLevel.Debug, 0, _tag, message, Array.Empty<object>());
    }

    public void WriteDebug(VerbosityLevel verbosity, string format, params object[] arguments)
    {
      _logger.Write(LogLevel.Debug, 0, _tag, format, arguments);
    }

    public void WriteException(Exception ex)
    {
      _logger.WriteException(0, ex);
    }

    public void WriteException(ulong flags, Exception ex)
    {
      _logger.WriteException(flags, ex);
    }
  }
}
