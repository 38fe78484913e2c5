/*
 * Keeps one log destination for the process: a dated file in a chosen directory, or syslog when
 * that file cannot be created. Setup closes any previous file, deletes old ones, opens a new one
 * and starts a background thread that flushes it every 200 ms. Open gives each module name a small
 * integer id, and LogLine turns the id back into a name and writes a timestamped line. _moduleLock
 * guards the module tables and _loggingLock the writer, level and syslog state; neither is held
 * while taking the other.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// Failure codes returned as ints; zero means success.
  /// </summary>
  internal enum EvvorioLogError
  {
    PRXLOG_ERR_SYSTEM = 1001,
    PRXLOG_ERR_CLOSED = 1002,
    PRXLOG_ERR_BAD_PARAMS = 1003,
    PRXLOG_ERR_EMODULE = 1004,
    PRXLOG_ERR_EFILE = 1005
  }

  internal class LinuxFileLoggerImpl
  {
    /// <summary>
    /// Combined with the check in Open, only ids 0 to 62 are handed out, so at most 63 modules
    /// register.
    /// </summary>
    private const int MAX_NUMBER_OF_MODULES = 64;
    private const int DAYS_TO_KEEP = 7;

    private readonly object _moduleLock = new object();
    private readonly Dictionary<string, int> _moduleMap = new Dictionary<string, int>();
    private readonly List<string> _moduleList = new List<string>();
    private int _moduleNextId;

    private LogLevel _currentLogLevel;
    private string _currentFileName;
    private StreamWriter? _currentFileWriter;
    private readonly object _loggingLock = new object();

    private Thread? _flushingThread;
    private volatile bool _stopFlushingFlag;

    private bool _useSyslog;
    private string _syslogIdent;


    public LinuxFileLoggerImpl()
    {
      // Filled in advance so Open can store a name by index.
      for (int i = 0; i < MAX_NUMBER_OF_MODULES; i++)
      {
        _moduleList.Add(string.Empty);
      }
    }

    public int Setup(string logDir, string logBaseName, LogLevel level)
    {
      if (string.IsNullOrEmpty(logDir) || string.IsNullOrEmpty(logBaseName))
      {
        return (int)EvvorioLogError.PRXLOG_ERR_BAD_PARAMS;
      }

      lock (_loggingLock)
      {
        StopFlushingThread();

        _currentLogLevel = level;
        FlushFile();
        CloseFile();

        // With level None no file is opened and no thread runs; LogLine then skips any line whose
        // level comes after None in the enum's order.
        if (_currentLogLevel == LogLevel.None)
        {
          return 0;
        }
        else
        {
          if (CreateLogFile(logDir, logBaseName) == 0)
          {
            CreateFlushingThread();

            _useSyslog = false;
          }
          else
          {
            // Fallback when no file could be made: lines go to syslog with the base name as ident
            // and the PID and console options set.
            _useSyslog = true;
            _syslogIdent = logBaseName;

            NativeInterop.openlog(logBaseName, NativeInterop.LOG_CONS | NativeInterop.LOG_PID, NativeInterop.LOG_USER);
          }
        }
      }

      return 0;
    }

    public int Open(string module, out int logId)
    {
      logId = -1;

      if (string.IsNullOrEmpty(module))
      {
        return (int)EvvorioLogError.PRXLOG_ERR_BAD_PARAMS;
      }

      lock (_moduleLock)
      {
        if (_moduleMap.TryGetValue(module, out int existingId))
        {
          logId = existingId;
          return 0;
        }

        // Example: after 63 ids have been given, _moduleNextId is 63, equal to Count - 1, so the
        // call fails with PRXLOG_ERR_EMODULE.
        if (_moduleNextId >= _moduleList.Count - 1)
        {
          return (int)EvvorioLogError.PRXLOG_ERR_EMODULE;
        }

        logId = _moduleNextId++;
        _moduleMap[module] = logId;
        _moduleList[logId] = module;
      }

      return 0;
    }

    public int LogLine(int logId, LogLevel level, string logLine)
    {
      string moduleName;

      // Unlocked early exit for lines above the threshold; the level is checked again under
      // _loggingLock because Setup or Shutdown may change it in between.
      if (level > _currentLogLevel)
      {
        return 0;
      }

      lock (_moduleLock)
      {
        if (logId < 0 || logId >= _moduleNextId)
        {
          return (int)EvvorioLogError.PRXLOG_ERR_BAD_PARAMS;
        }

        moduleName = _moduleList[logId];
      }

      lock (_loggingLock)
      {
        if (level > _currentLogLevel)
        {
          return 0;
        }

        if (_currentFileWriter != null)
        {
          var now = DateTime.Now;
          // Only the day of month and time are written; the date is in the file name, taken when
          // the file was created.
          string timestamp = $"{now.Day:D2}~{now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}-{now.Millisecond:D4}";
          _currentFileWriter.WriteLine($"{timestamp} {moduleName}\t{logLine}");
        }
        else if (_useSyslog)
        {
          int priority = LevelToSyslog(level);
          // Module name and line are joined into one argument to "%s", so percent signs in them
          // are not read as format codes.
          NativeInterop.syslog(priority, "%s", moduleName + " :: " + logLine);
        }
      }

      return 0;
    }

    public void Flush()
    {
      lock (_loggingLock)
      {
        FlushFile();
      }
    }

    public void Shutdown()
    {
      lock (_loggingLock)
      {
        if (_useSyslog)
        {
          NativeInterop.closelog();
          _useSyslog = false;
        }
        else
        {
          StopFlushingThread();
          FlushFile();
          CloseFile();
        }

        _currentLogLevel = LogLevel.None;
      }
    }

    private int CreateLogFile(string logDir, string logBaseName)
    {
      var now = DateTime.Now;
      var machine = Environment.MachineName;
      string? fileName = null;
      bool fileNameCreated = false;

      try
      {
        var dirInfo = new DirectoryInfo(logDir);
        // Files for this machine and base name whose creation time is more than seven days old are
        // deleted. An exception ends the cleanup but not the file creation.
        foreach (var file in dirInfo.GetFiles($"{machine}-{logBaseName}-*.log"))
        {
          if (file.CreationTime < now.AddDays(-DAYS_TO_KEEP))
          {
            file.Delete();
          }
        }
      }
      catch (Exception e)
      {
        NativeInterop.syslog(NativeInterop.LOG_ERR, "%s", "prxlog: Unable to clean up old log files in: " + logDir + " directory: " + e.Message);
      }

      // Takes the first free suffix for today's date: if -0000 and -0001 exist it picks -0002, and
      // after 10000 taken names it gives up.
      for (int i = 0; i <= 9999; i++)
      {
        var candidate = $"{machine}-{logBaseName}-{now.Year:D4}-{now.Month:D2}-{now.Day:D2}-{i:D4}.log";
        fileName = Path.Combine(logDir, candidate);
        if (!File.Exists(fileName))
        {
          fileNameCreated = true;
          break;
        }
      }

      if (!fileNameCreated || fileName == null)
      {
        NativeInterop.syslog(NativeInterop.LOG_ERR, "%s", "prxlog: Unable to create unique name for log file in: " + logDir + " directory.");
        return (int)EvvorioLogError.PRXLOG_ERR_EFILE;
      }

      int result = CreateFile(fileName);
      if (result == 0)
      {
        string levelStr = DBG.LogLevelToString(_currentLogLevel);
        // Each new file starts with a line giving the base name and level.
        _currentFileWriter?.WriteLine($"Log file for: {logBaseName}. Log Level: {levelStr}.");
      }

      return result;
    }

    private int CreateFile(string fileName)
    {
      try
      {
        var folder = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(folder))
        {
          Directory.CreateDirectory(folder);
        }

        // AutoFlush is off, so writes stay in the buffer until FlushFile runs from the flushing
        // thread, Flush, Setup or Shutdown.
        _currentFileWriter = new StreamWriter(fileName, append: false, encoding: Encoding.UTF8)
        {
          AutoFlush = false
        };
        _currentFileName = fileName;
        return 0;
      }
      catch (Exception e)
      {
        NativeInterop.syslog(NativeInterop.LOG_ERR, "%s", "prxlog: Unable to open logfile for writing " + fileName + ": " + e.Message);
        return (int)EvvorioLogError.PRXLOG_ERR_EFILE;
      }
    }

    private void FlushFile()
    {
      _currentFileWriter?.Flush();
    }

    private void CloseFile()
    {
      if (_currentFileWriter != null)
      {
        _currentFileWriter.Dispose();
        _currentFileWriter = null;
      }
    }

    private void CreateFlushingThread()
    {
      _stopFlushingFlag = false;
      _flushingThread = new Thread(FlushingThreadProc)
      {
        IsBackground = true,
        Name = "EvvorioLog Flushing Thread"
      };
      _flushingThread.Start();
    }

    private void StopFlushingThread()
    {
      if (_flushingThread != null && _flushingThread.IsAlive)
      {
        // Callers hold _loggingLock while joining; the join still finishes because the thread only
        // tries that lock and rechecks the flag after each sleep.
        _stopFlushingFlag = true;
        _flushingThread.Join();
        _flushingThread = null;
        _stopFlushingFlag = false;
      }
    }

    private void FlushingThreadProc()
    {
      while (!_stopFlushingFlag)
      {
        Thread.Sleep(200);

        // TryEnter instead of a blocking wait: a busy lock just skips this round, and
        // StopFlushingThread can join while holding the lock.
        if (Monitor.TryEnter(_loggingLock))
        {
          try
          {
            FlushFile();
          }
          finally
          {
            Monitor.Exit(_loggingLock);
          }
        }
      }
    }

    /// <summary>
    /// None maps to the emergency priority and any value not listed to the error priority.
    /// </summary>
    private static int LevelToSyslog(LogLevel level)
    {
      switch (level)
      {
        case LogLevel.Debug: return NativeInterop.LOG_DEBUG;
        case LogLevel.Info: return NativeInterop.LOG_INFO;
        case LogLevel.Warning: return NativeInterop.LOG_WARNING;
        case LogLevel.Error: return NativeInterop.LOG_ERR;
        case LogLevel.None: return NativeInterop.LOG_EMERG;
        default: return NativeInterop.LOG_ERR;
      }
    }
  }

  /// <summary>
  /// Bindings to libc openlog, syslog and closelog; the constants are the priority, facility and
  /// option values passed to them.
  /// </summary>
  internal static class NativeInterop
  {
    internal const int LOG_EMERG = 0;
    internal const int LOG_CRIT = 2;
    internal const int LOG_ERR = 3;
    internal const int LOG_WARNING = 4;
    internal const int LOG_INFO = 6;
    internal const int LOG_DEBUG = 7;

    internal const int LOG_USER = 8;
    internal const int LOG_CONS = 0x02;
    internal const int LOG_PID = 0x01;

    [System.Runtime.InteropServices.DllImport("libc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    internal static extern void openlog(string ident, int option, int facility);

    [System.Runtime.InteropServices.DllImport("libc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    internal static extern void syslog(int priority, string format, string message);

    [System.Runtime.InteropServices.DllImport("libc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    internal static extern void closelog();
  }
}
