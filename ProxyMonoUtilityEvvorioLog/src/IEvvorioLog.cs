using System;

namespace Proxy.Mono.Utility.EvvorioLog
{
  /// <summary>
  /// A log sink; each line comes with the module and the id of the thread that wrote it.
  /// </summary>
  public interface IEvvorioLog
  {
    void WriteError(string module, int threadId, string format, params object[] arguments);
    void WriteDebug(string module, int threadId, string format, params object[] arguments);
    void WriteInfo(string module, int threadId, string format, params object[] arguments);
    void WriteWarning(string module, int threadId, string format, params object[] arguments);
    void WriteException(string module, int threadId, Exception ex);
  }
}
