using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Utility.Streams;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    public class DOTNETTerminalFrontend : IDOTNETTerminalFrontend
    {
        #region Private Fields
        DuplexRingBufferStream? TerminalStream = null;
        TerminalFrontend? TerminalFrontend = null;
        Task? TerminalFrontendTask = null;
        #endregion

        #region Public and Protected Methods
        public void Start(ulong consoleUser, int terminalWidth, int terminalHeight, bool canBeSystem)
        {
            try
            {
                lock (SyncRoot)
                {
                    Log.WriteInfo("Starting Terminal Shell");
                    if (TerminalFrontendTask != null)
                    {
                        throw new COMException("TerminalFrontend is already running", E_NETSESSION_EXCEPTION_OCCURRED);
                    }

                    TerminalStream = new DuplexRingBufferStream(1024, 4096);
                    TerminalFrontend = new TerminalFrontend(TerminalStream.ServerStream);
                    ITerminalImpersonation? systemUser = null;
                    if (string.Compare(Environment.UserName,
                                       "root", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        systemUser = new Linux.LinuxImpersonation("root");
                    }
                    ITerminalImpersonation? concreteUser = null;

                    TerminalConfiguration terminalConfiguration = new(terminalWidth,
                                                                        terminalHeight,
                                                                        TerminalConfiguration.ConfigurationOS.Linux,
                                                                        systemUser,
                                                                        concreteUser,
                                                                        canBeSystem,
                                                                        canAdjustSession: true);
                    TerminalFrontendTask = TerminalFrontend.Start(terminalConfiguration);

                    Log.WriteInfo("Started Terminal Shell");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Start caught an exception");
                Log.WriteException(ex);
                throw new COMException(ex.Message, E_NETSESSION_EXCEPTION_OCCURRED);
            }
        }

        public void Stop()
        {
            try
            {
                lock (SyncRoot)
                {
                    Log.WriteInfo("Stopping Terminal Shell");
                    if (TerminalFrontendTask == null)
                    {
                        throw new COMException("TerminalFrontend is not running", E_NETSESSION_EXCEPTION_OCCURRED);
                    }

                    if (TerminalStream != null)
                    {
                        TerminalStream.ClientStream.Close();
                        TerminalStream.ServerStream.Close();
                    }
                    if (TerminalFrontend != null)
                    {
                        TerminalFrontend.Stop();
                        TerminalFrontend = null;
                    }
                    TerminalFrontendTask.Wait();
                    TerminalFrontendTask.Dispose();
                    TerminalFrontendTask = null;
                    if (TerminalStream != null)
                    {
                        TerminalStream.ClientStream.Dispose();
                        TerminalStream.ServerStream.Dispose();
                        TerminalStream = null;
                    }

                    Log.WriteInfo("Stopped Terminal Shell");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Stop caught an exception");
                Log.WriteException(ex);
                throw new COMException(ex.Message, E_NETSESSION_EXCEPTION_OCCURRED);
            }
        }

        public int Read([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] ref byte[] data, int offset, int count)
        {
            DuplexRingBufferStream? termStream = null;
            lock (SyncRoot)
            {
                if (TerminalFrontendTask == null)
                {
                    throw new COMException("TerminalFrontend is not running", E_NETSESSION_EXCEPTION_OCCURRED);
                }
                termStream = TerminalStream;
            }
            try
            {
                if (termStream != null)
                {
                    return termStream.ClientStream.Read(data, offset, count);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log.WriteError("Read caught an exception");
                Log.WriteException(ex);
                throw new COMException(ex.Message, E_NETSESSION_EXCEPTION_OCCURRED);
            }
        }

        public void Write(byte[] data, int offset, int count)
        {
            DuplexRingBufferStream? termStream = null;
            lock (SyncRoot)
            {
                if (TerminalFrontendTask == null)
                {
                    throw new COMException("TerminalFrontend is not running", E_NETSESSION_EXCEPTION_OCCURRED);
                }
                termStream = TerminalStream;
            }
            try
            {
                if (termStream != null)
                {
                    termStream.ClientStream.Write(data, offset, count);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Write caught an exception");
                Log.WriteException(ex);
                throw new COMException(ex.Message, E_NETSESSION_EXCEPTION_OCCURRED);
            }
        }
        #endregion

        #region Private and Internal Fields
        public int E_NETSESSION_EXCEPTION_OCCURRED = unchecked((int)0xC004C00B);
        private object SyncRoot = new();
        #endregion

        #region Log class
        InstanceLogger? instanceLogger;
        InstanceLogger Log
        {
            get
            {
                instanceLogger ??= new(Debug.Log, this);
                return instanceLogger;
            }
        }
        #endregion
    }
}
