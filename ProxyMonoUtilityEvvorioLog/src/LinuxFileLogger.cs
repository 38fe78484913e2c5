/*
 * Holds one process-wide logger and lets many module instances write through it. Setup picks the
 * directory, base name and level and must run before any instance is built, since each constructor
 * registers its module name and keeps the id it gets back. Every write method adds the thread id,
 * fills in the format and passes the text with that id to the shared logger. Flush and Shutdown
 * act for all instances at once.
 */
using System;
using System.IO;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Utility;

namespace Proxy.Mono.Utility.EvvorioLog
{
  public class LinuxFileLogger : IEvvorioLog
  {
    /// <summary>
    /// Shared by all instances; the three fields below remember the last successful Setup, so a
    /// repeated call with the same values returns at once.
    /// </summary>
    private static readonly LinuxFileLoggerImpl _logger = new LinuxFileLoggerImpl();
    private static LogLevel _logLevel = LogLevel.None;
    private static string _logDir = string.Empty;
    private static string _logBaseName = string.Empty;

    public static void Setup(string dir, string baseName, LogLevel level)
    {
      if (StringExtensions.EqualsNoCase(_logDir, dir) && StringExtensions.EqualsNoCase(_logBaseName, baseName) && _logLevel == level)
      {
        return;
      }
      
      try
      {
        // A failure here is only reported to syslog; the shared logger then tries the file and
        // falls back to syslog by itself if it cannot open it.
        Directory.CreateDirectory(dir);
      }
      catch (Exception e)
      {
        WriteErrorToSyslog($"{baseName} :: LinuxFileLogger CreateDirectory({dir}) failed: {e.Message}");
      }

      int result = _logger.Setup(dir, baseName, level);
      // The shared logger returns nonzero only for an empty dir or base name; a file it cannot
      // open still gives zero.
      if (result != 0)
      {
        throw new Exception($"Failed to setup file logging. Error: {result}");
      }

      // Stored only after success, so a failed call is tried in full next time.
      _logDir = dir;
      _logBaseName = baseName;
      _logLevel = level;
    }

    public static void Shutdown()
    {
      _logger.Shutdown();
      // Forgotten, so a later Setup with the same parameters opens a file again.
      _logDir = string.Empty;
      _logBaseName = string.Empty;
      _logLevel = LogLevel.None;
    }

    public static void Flush()
    {
      _logger.Flush();
    }

    private int _moduleId = -1;

    public LinuxFileLogger(string module)
    {
      // Opening a module name that is already registered gives back the same id, so instances for
      // one module share it.
      int result = _logger.Open(module, out _moduleId);
      if (result != 0)
      {
        throw new Exception($"Failed to setup file logging for module: {module}. Error: {result}");
      }
    }

    /// <summary>
    /// The module argument is not used; the name in the output comes from the id taken at
    /// construction. The thread id is right-aligned to four characters, so 7 becomes "[   7]", and
    /// the result then goes through string.Format.
    /// </summary>
    public void WriteError(string module, int threadId, string format, params object[] arguments)
    {
      WriteLog(LogLevel.Error, $"[{threadId,4}]{format}", arguments);
    }

    public void WriteDebug(string module, int threadId, string format, params object[] arguments)
    {
      WriteLog(LogLevel.Debug, $"[{threadId,4}]{format}", arguments);
    }

    public void WriteInfo(string module, int threadId, string format, params object[] arguments)
    {
      WriteLog(LogLevel.Info, $"[{threadId,4}]{format}", arguments);
    }

    public void WriteWarning(string module, int threadId, string format, params object[] arguments)
    {
      WriteLog(LogLevel.Warning, $"[{threadId,4}]{format}", arguments);
    }

    public void WriteException(string module, int threadId, Exception ex)
    {
      // The text goes in as an argument, so braces in the message or stack trace are written as
      // they are.
      var text = $"[{threadId,4}]Exception - Message: {ex.Message}, HResult: 0x{ex.HResult:X}, StackTrace:\r{ex.StackTrace ?? string.Empty}";
      WriteLog(LogLevel.Error, "{0}", text);

      if (ex.InnerException is Exception innerEx)
      {
        text = $"Inner Exception - Message: {innerEx.Message}, HResult: 0x{innerEx.HResult:X}, StackTrace:\r{innerEx.StackTrace ?? string.Empty}";
        WriteLog(LogLevel.Error, "{0}", text);
      }
    }

    private void WriteLog(LogLevel level, string format, params object[] arguments)
    {
      var logLine = string.Format(format, arguments);
      _logger.LogLine(_moduleId, level, logLine);
    }

    public static void WriteErrorToSyslog(string format, params object[] arguments)
    {
      try
      {
        var logLine = string.Format(format, arguments);
        // The text is the argument of "%s", so percent signs in it are not read as format codes.
        NativeInterop.syslog(NativeInterop.LOG_ERR, "%s", logLine);
      }
      catch
      {
        // Best effort only for bootstrap fallback logging.
      }
    }
  }
}
