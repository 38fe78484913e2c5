using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Host;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.EvvorioConfig;
using Proxy.Mono.Utility.EvvorioPlatformInfo;
using ErrorEventArgs = Proxy.Mono.Transport.EvvorioNetClient.ErrorEventArgs;

namespace Proxy {
    internal static class Debug {
        public static Logger Log = new Logger("PhGenericApplication");
    }
}

namespace Proxy.Mono.Host {
    /// <summary>
    /// The host application base class
    /// </summary>
	public class GenericApplication : IHostApplication, IDisposable
    {
        /// <summary>
        /// Time to wait for client message start task to finish handling the client request
        /// </summary>
        private const int wait_app_req_start_task_to_finish_ms = 30000;

        /// <summary>
        /// Time to wait for capture thread to start/stop after it was signaled to stop
        /// </summary>
        private const int wait_capturing_to_stop_ms = 30000;

        /// <summary>
        /// Time to wait for output data flow to start after request was sent to capture thread and the thread was signaled to start.
        /// </summary>
        private const int wait_for_data_flow_to_start_ms = 10000;

        /// <summary>
        /// Additional implicit size of the medium handler message header
        /// </summary>
        private const int input_msg_header_size = 3;
        private const int input_buffer_size = 0x4000;
        #region Disposable pattern
        private bool disposed = false;
        /// <summary>
        /// This only logs, so the finalizer path differs from Dispose only in the message.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Log.WriteInfo(Logger.LOGS_HOST_APP, "GenericApplication[{0}] Disposed via {1}", this, disposing ? "Dispose" : "finalizer");


                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // This skips the finalizer, which would only log again.
            GC.SuppressFinalize(this);
        }

        ~GenericApplication()
        {
            Dispose(false);
        }
        #endregion
        private object thisLock = new Object();
        private object stopLock = new Object();
        private object cpLock = new Object();
        private IHost host;
        private HostApplicationType applicationType;
        private State state;
        protected ClientApplication clientApp;
        private Thread outputDataThread;
        private Thread inputDataThread;
        private bool stopCalled;
        private Task requestStartTask;

        /// <summary>
        /// Event indicating application disconnected
        /// </summary>
        public event EventHandler<AppIdEventArgs> ApplicationDisconnected;

        /// <summary>
        /// All service rights, implying that no restrictions are imposed until the Gateway restricts them
        /// </summary>
        private uint ServiceRights = 0xffffffff;

        /// <summary>
        /// All admin rights, implying that no restrictions are imposed until the Gateway restricts them
        /// </summary>
        private uint AdminRights = 0xffffffff;

        // threading notifications
        private ManualResetEvent dataThreadStarted = new ManualResetEvent(false);
        private ManualResetEvent dataThreadStopped = new ManualResetEvent(false);

        /// <summary>
        /// Creates a new instance with the given client app, host and application type
        /// </summary>
        /// <param name="ClientApp">Client Application instance to use.</param>
        /// <param name="Host">The host instance to use</param>
        /// <param name="applicationType">The type of this application</param>
        public GenericApplication(ClientApplication ClientApp, IHost Host, HostApplicationType applicationType)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "GenericApplication Created");

            this.clientApp = ClientApp;
            this.host = Host;
            this.applicationType = applicationType;

            // Each instance gets a new Guid, which ApplicationDisconnected reports through
            // AppIdEventArgs.
            this.Id = Guid.NewGuid();

            this.clientApp.Disconnected += new EventHandler<DisconnectedEventArgs>(OnAppDisconnected);
            this.clientApp.GeneralFailureError += new EventHandler<ErrorEventArgs>(OnAppGeneralFailureError);
            this.clientApp.MediumStart += new EventHandler<EventArgs>(OnAppMediumStart);
            this.clientApp.RequestStart += new EventHandler<EventArgs>(OnAppRequestStart);
            this.clientApp.BeginReading += new EventHandler<EventArgs>(OnAppBeginReading);
            this.clientApp.MediumHandlerIncomingStopped += new MediumHandlerIncomingEventHandler(OnMediumHandlerIncomingStopped);
            this.clientApp.ViewerEnteredJoint += new EventHandler<WireProtocolViewerEnteredJointArgs>(OnViewerEnteredJoint);
            this.clientApp.ViewerLeftJoint += new EventHandler<WireProtocolViewerLeftJointArgs>(OnViewerLeftJoint);
            this.clientApp.RestrictRightsExtended += new EventHandler<WireProtocolRestrictRightsExtended>(OnRestrictRightsExtended);
        }

        /// <summary>
        /// Implements IHostApplication.Start, used to signal that the application should start processing
        /// </summary>
        public void Start()
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "Start Called");

            lock (thisLock)
            {
                // A call in any other state is logged but still moves to LOCALSINKATTACHED.
                if (state != State.NONE)
                {
                    Log.WriteInfo(Logger.LOGS_HOST_APP, "Start Wrong state: {0}", state);
                }

                state = State.LOCALSINKATTACHED;

                // The events are cleared here so that waits in Stop and GenerateCheckpoint see
                // only signals from this session's output thread.
                dataThreadStarted.Reset();
                dataThreadStopped.Reset();
            }

            clientApp.LocalSinkAttached();
            host.UserNotification("Remote Control Session", string.Format("Session opened by: {0}.", clientApp.CurrentConnection.Peer.DisplayName));
        }

        /// <summary>
        /// Must be overridden by derived classes to indicate if this app supports permission to connect
        /// </summary>
        /// <returns></returns>
        protected virtual bool AppSupportsPermissionToConnect()
        {
            return false;
        }

        /// <summary>
        /// Implements IHostApplication.Stop, used to signal that the host should stop any processing
        /// </summary>
        public bool Stop()
        {

            Log.WriteInfo(Logger.LOGS_HOST_APP, "Stop() Called");

            bool waitRequired = true;

            lock (stopLock)
            {
                if (stopCalled)
                {
                    Log.WriteInfo(Logger.LOGS_HOST_APP, "Stop Was already called");
                    // Every call after the first returns false. This lets OnAppDisconnected and
                    // OnAppGeneralFailureError raise ApplicationDisconnected at most once, even
                    // when both events fire.
                    return false;
                }
                stopCalled = true;

                // Only STARTED or DATAFLOW mean an output thread was created. In other states
                // there is no thread whose start or stop needs waiting for.
                waitRequired = (state == State.STARTED || state == State.DATAFLOW);
            }

            try
            {
                if (waitRequired)
                {
                    // This is false once the output thread has reached STOPPED, or if it has not
                    // reached DATAFLOW within 10 s. Stop then skips OnStop and the wait, and still
                    // closes the connection and tells the host below.
                    if (!WaitForDataflowToStart(wait_for_data_flow_to_start_ms))
                    {
                        Log.WriteInfo(Logger.LOGS_HOST_APP, "Stop Data thread already stopped.");
                    }
                    else
                    {
                        // This runs before the wait for dataThreadStopped, giving a derived class
                        // the chance to make WriteOutputData return. Stop then waits up to 30 s.
                        OnStop();

                        if (dataThreadStopped.WaitOne(wait_capturing_to_stop_ms))
                        {
                            Log.WriteInfo(Logger.LOGS_HOST_APP, "Stop Data thread successfuly stopped.");
                        }
                        else
                        {
                            Log.WriteError(Logger.LOGS_HOST_APP, "Stop Data thread failed to stop.");
                        }
                    }
                }

                clientApp.Close(false);
                // Removing a newly built delegate works because delegates compare equal by target
                // and method. This detaches the handlers added in the constructor.
                clientApp.Disconnected -= new EventHandler<DisconnectedEventArgs>(OnAppDisconnected);
                clientApp.GeneralFailureError -= new EventHandler<ErrorEventArgs>(OnAppGeneralFailureError);
                clientApp.MediumStart -= new EventHandler<EventArgs>(OnAppMediumStart);
                clientApp.RequestStart -= new EventHandler<EventArgs>(OnAppRequestStart);
                clientApp.BeginReading -= new EventHandler<EventArgs>(OnAppBeginReading);
                clientApp.MediumHandlerIncomingStopped -= new MediumHandlerIncomingEventHandler(OnMediumHandlerIncomingStopped);
                clientApp.ViewerEnteredJoint -= new EventHandler<WireProtocolViewerEnteredJointArgs>(OnViewerEnteredJoint);
                clientApp.ViewerLeftJoint -= new EventHandler<WireProtocolViewerLeftJointArgs>(OnViewerLeftJoint);
                clientApp.RestrictRightsExtended -= new EventHandler<WireProtocolRestrictRightsExtended>(OnRestrictRightsExtended);

                if (inputDataThread != null)
                {

                    // The wait is bounded and its result is ignored, so Stop continues after 30 s
                    // even if ReadInputData has not returned.
                    inputDataThread.Join(wait_capturing_to_stop_ms);
                }

                List<WireProtocolViewerEnteredJointArgs> viewers;
                lock (joinedViewersLock)
                {
                    // The list is copied under the lock so that the host callbacks below run
                    // without holding joinedViewersLock. Viewers that already left are still in
                    // the list, so each of them is reported as disconnected here.
                    viewers = new List<WireProtocolViewerEnteredJointArgs>(joinedViewers);
                }

                // With no viewers, the null-conditionals allow for a connection or peer that is
                // absent after Close. The process id is sent as Guid.Empty and the display name as
                // empty.
                if (viewers.Count == 0)
                {
                    // no viewers - notify the host anyway
                    string userName = clientApp.CurrentConnection?.Peer?.UserName ?? "";
                    string address = clientApp.CurrentConnection?.Peer?.Address ?? "";
                    ((IHostEx)host).ClientApplicationDisconnected(applicationType, userName, address, Guid.Empty, "");
                }
                else
                {
                    foreach (var viewer in viewers)
                    {
                        ((IHostEx)host).ClientApplicationDisconnected(applicationType, viewer.AuthenticatedName, viewer.Address, viewer.ProcessId, viewer.DisplayName);
                    }
                }

                host.UserNotification("Remote Control Session", string.Format("Session closed."));
            }
            catch (Exception exc)
            {
                // Cleanup failures are only logged; Stop still returns true.
                Log.WriteError(Logger.LOGS_HOST_APP, "Stop() caught exception during disconnect cleanup.");
                Log.WriteException(Logger.LOGS_HOST_APP, exc);
            }

            return true;
        }

        /// <summary>
        /// Provide chance for Derived class to do stuff on stop before Stop returns
        /// </summary>
        protected virtual void OnStop()
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnStop not implemented");
        }

        /// <summary>
        /// Gets the Id of this Application
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the Application Name as reported by client app
        /// </summary>
        public string Application
        {
            get { return clientApp.CurrentConnection.Application; }
        }

        public ClientApplication ClientApplicationInstance
        {
            get { return clientApp; }
        }

        private List<WireProtocolViewerEnteredJointArgs> joinedViewers = new List<WireProtocolViewerEnteredJointArgs>();
        private object joinedViewersLock = new Object();

        /// <summary>
        /// Exposes the list of viewers that have joined the viewing/recording session.
        /// </summary>
        public List<WireProtocolViewerEnteredJointArgs> JoinedViewers
        {
            get
            {
                lock (joinedViewersLock)
                {
                    return new List<WireProtocolViewerEnteredJointArgs>(joinedViewers);
                }
            }
        }

        /// <summary>
        /// Handle client app disconnected event
        /// </summary>
        private void OnAppDisconnected(object sender, DisconnectedEventArgs e)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnAppDisconnected Called");

            if (Stop())
                NotifyApplicationDisconnected();
        }

        /// <summary>
        /// Handle client app error event
        /// </summary>
        private void OnAppGeneralFailureError(object sender, ErrorEventArgs e)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnAppGeneralFailureError Called");

            if (Stop())
                NotifyApplicationDisconnected();
        }

        /// <summary>
        /// Handle client app request start event
        /// </summary>
        private void OnAppRequestStart(object sender, EventArgs e)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnAppRequestStart Called");

            // Requests run one at a time: a new one waits up to 30 s for the previous task. The
            // task is created unstarted and assigned before Start, so its final assignment of null
            // cannot run before the field is set.
            if (requestStartTask != null)
                requestStartTask.Wait(wait_app_req_start_task_to_finish_ms);

            requestStartTask = new Task(() =>
              {
                  // This runs off the event thread because PermissionToConnect may wait for the
                  // local user's answer.
                  AppRequestStart();

                  requestStartTask = null;
              });

            requestStartTask.Start();
        }

        private void AppRequestStart()
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "AppRequestStart Called");

            // thisLock is held through the permission request, so OnAppBeginReading and any
            // data-flow wait block until the user answers.
            lock (thisLock)
            {
                // If permission is denied, the state stays LOCALSINKATTACHED and a later
                // RequestStart asks again. A RequestStart in DATAFLOW calls GenerateCheckpoint,
                // which takes thisLock again on this thread; Monitor allows that.
                if (state == State.LOCALSINKATTACHED)
                {
                    // First RequestStart
                    if (AppSupportsPermissionToConnect() && !PermissionToConnect())
                        return;

                    // The state is set before the thread starts because OutputDataThreadProc exits
                    // unless it finds STARTED.
                    state = State.STARTED;

                    outputDataThread = new Thread(OutputDataThreadProc);
                    outputDataThread.Start();

                    clientApp.RequestStartIncoming();
                }
                else if (state == State.DATAFLOW)
                {
                    // New checkpoint request
                    GenerateCheckpoint();
                }
            }
        }

        /// <summary>
        /// Handle client app begin reading event
        /// </summary>
        private void OnAppBeginReading(object sender, EventArgs e)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnAppBeginReading Called");

            lock (thisLock)
            {
                // Only one input thread is ever created per instance. Later BeginReading events
                // are ignored.
                if (inputDataThread == null)
                {
                    inputDataThread = new Thread(InputDataThreadProc);
                    inputDataThread.Start();
                }
            }
        }

        /// <summary>
        /// Handle client app medium start event
        /// </summary>
        private void OnAppMediumStart(object sender, EventArgs e)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnAppMediumStart Called");
        }

        private void OnMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming sender)
        {

        }

        // Common method to create the identity string in OnViewerEnteredJoint and LeftJoint events, used in host.UserNotification.
        private string GetViewerIdentityString(WireProtocolViewerEnteredJointArgs Viewer)
        {
            // When the authenticated name matches the display name, it is shown once instead of
            // being repeated in parentheses.
            string userId = (Viewer.AuthenticatedName == Viewer.DisplayName) ? Viewer.AuthenticatedName : String.Format("{0} (authenticated as {1})", Viewer.DisplayName, Viewer.AuthenticatedName);

            // Bit 0 of TypeFlags set marks a user viewer. When it is clear the viewer is a
            // recording, reported without user details.
            if ((Viewer.TypeFlags & 1) != 0)
            {
                return String.Format("User \"{0}\" at \"{1}\"", userId, Viewer.Address);
            }
            else
            {
                // For a recording we don't need user info - might not make a note of it anywhere.
                return String.Format("Recording");
            }
        }

        // Common method to create the action string in OnViewerEnteredJoint and LeftJoint events, used in host.UserNotification.
        private string GetViewerActionString(WireProtocolViewerEnteredJointArgs Viewer, bool joined)
        {
            // This uses the same bit test as GetViewerIdentityString, so the action wording always
            // matches the identity.
            if ((Viewer.TypeFlags & 1) != 0)
            {
                //Normal viewer type
                return joined ? "has joined the" : "has left the";
            }
            else
            {
                //Recording viewer type
                return joined ? "has started on" : "has ended on";
            }
        }

        /// <summary>
        /// Triggered when a connection has joined the session on a remote control session
        ///  The event contains the display name, address and process id of the viewer.
        /// </summary>
        private void OnViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs Viewer)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnViewerEnteredJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, ProcessId: {3}, Recording: {4})", Viewer.DisplayName, Viewer.AuthenticatedName, Viewer.Address, Viewer.ProcessId, (Viewer.TypeFlags & 1) == 0);

            string gatewayConnectionPath = "unknown";
            ClientApplication clientApp = sender as ClientApplication;
            // The local variable hides the field. A sender that is not a ClientApplication leaves
            // the path as "unknown".
            if (clientApp != null) gatewayConnectionPath = clientApp.CurrentConnection.Peer.DisplayName;

            // Remember the list of joined users until the service stops.
            // (This is a list of all joined users since the start of the service.  It doesn't
            //handle users that left and then rejoined).
            lock (joinedViewersLock)
            {
                // Entries are never removed in OnViewerLeftJoint, so a viewer who rejoins appears
                // twice.
                joinedViewers.Add(Viewer);
            }

            ((IHostEx)host).ViewerEnteredJoint(Viewer, gatewayConnectionPath, applicationType);
            host.UserNotification("Remote Control Session", string.Format("{0} {1} Gateway-based connection.", GetViewerIdentityString(Viewer), GetViewerActionString(Viewer, true)));
        }

        /// <summary>
        /// Triggered when a connection has left the session on a remote control session. 
        /// The event contains the display name, address and process id of the viewer.
        /// </summary>
        private void OnViewerLeftJoint(object sender, WireProtocolViewerLeftJointArgs Viewer)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnViewerLeftJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, ProcessId: {3}, Recording: {4})", Viewer.DisplayName, Viewer.AuthenticatedName, Viewer.Address, Viewer.ProcessId, (Viewer.TypeFlags & 1) == 0);

            string gatewayConnectionPath = "unknown";
            ClientApplication clientApp = sender as ClientApplication;
            if (clientApp != null) gatewayConnectionPath = clientApp.CurrentConnection.Peer.DisplayName;

            ((IHostEx)host).ViewerLeftJoint(Viewer, gatewayConnectionPath, applicationType);
            host.UserNotification("Remote Control Session", string.Format("{0} {1} Gateway-based connection.", GetViewerIdentityString(Viewer), GetViewerActionString(Viewer, false)));
        }

        /// <summary>
        /// Triggered when restricted rights are returned from the Gateway.
        /// This is called when a connection attempt is made and in particular
        /// if the console is being throttled and the LimitRights setting is
        /// enabled.
        /// </summary>
        private void OnRestrictRightsExtended(object sender, WireProtocolRestrictRightsExtended e)
        {
            // Each mask is ANDed into the current rights, so rights only narrow for the life of
            // this instance. For example, 0xffffffff & 0x0000000f gives 0x0f, and a later mask of
            // 0xf0 then gives 0x00. Nothing restores cleared bits.
            Log.WriteInfo(Logger.LOGS_HOST_APP, "OnRestrictRightsExtended Called (Service Rights Mask: 0x{0:x8}, Admin Rights Mask: 0x{1:x8})", e.ServiceRightsMask, e.AdminRightsMask);

            // Note If there's no restriction this will have the same effect as setting the rights mask to
            //0xffffffff since trying to and these supplied masks with that will leave the rights unchanged.
            ServiceRights &= e.ServiceRightsMask;
            AdminRights &= e.AdminRightsMask;
        }

        /// <summary>
        /// Returns true if the Gateway has granted permission for the host
        /// to provide the given administrative service.  If not, the
        /// associated options should be disabled in the host.
        /// Note that this value is *in addition to* the host's own
        /// permissions as configured in its config file.
        /// </summary>
        protected bool HasAdminRight(HostAdminRights right)
        {
            // Every bit of the right must be granted. With AdminRights at 0x4, a right of 0x6
            // gives false.
            return ((AdminRights & (uint)right) == (uint)right);
        }

        /// <summary>
        /// Returns true if the Gateway has granted permission for the host
        /// to provide the given service. If not, the associated options
        /// should be disabled in the host. Note that this value is
        /// *in addition to* the host's own permissions as configured in
        /// its config file.
        /// </summary>
        protected bool HasServiceRight(HostServiceRights right)
        {
            // The same all-bits rule applies as in HasAdminRight.
            return ((ServiceRights & (uint)right) == (uint)right);
        }

        /// <summary>
        /// Determines if this app requires permission from host customer to connect to it
        /// makes a call to the host service and gets the result back
        /// allow/deny
        /// </summary>
        /// <returns>true if admin allows connection, otherwise false.</returns>

        private bool PermissionToConnect()
        {
            string partnerConnectionId = "";

            // With a null or empty Reference the id stays empty. Otherwise the text before the
            // first '|' is the first hop, and a Reference without '|' is used whole.
            String gatewayConnectionPath = clientApp.CurrentConnection.Reference;
            if ((gatewayConnectionPath != null) && (gatewayConnectionPath.Length > 0))
            {
                // Extract our first hop ID
                String[] hops = gatewayConnectionPath.Split('|');           // Get connection info for the above hop
                partnerConnectionId = hops[0];
            }


            // The client is told it is waiting only when the gateway requires permission. The
            // local request below runs in either case.
            if (host.GatewayRequiresPermissionToConnect(partnerConnectionId))
            {
                clientApp.SetWaitingForPermissionToConnect(true);

                // Tell the gateway to tell the connecting client that we are waiting for user approval
                clientApp.SendSysFyiShowMessage(
                    (uint)SysFyiMsgCaptionTextValues.FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTCAPTION,
                    (ushort)SysFyiMsgCaptionTextValues.FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTTEXT, "");
            }

            bool ret = host.RequestPermissionToConnect(partnerConnectionId, this, clientApp.CurrentConnection.Peer.DisplayName);
            if (false == ret)
            {
                // The waiting flag is cleared on both outcomes so the client is not left in the
                // waiting state.
                clientApp.SetWaitingForPermissionToConnect(false);
                Log.WriteError(Logger.LOGS_HOST_APP, "AppRequestStart Permission to connect is denied");
                // unchecked lets an error code above int.MaxValue keep its bit pattern as a
                // negative int instead of failing to compile.
                clientApp.SendError(unchecked((int)ASF_ERROR_CODE.ASF_E_ADMIN_CONSOLE_CONNECT));
                return false;
            }

            clientApp.SetWaitingForPermissionToConnect(false);

            return true;
        }

        /// <summary>
        /// Waits for the data flow to start before handling a checkpoint request.
        /// </summary>
        private void GenerateCheckpoint()
        {
            // This returns early if the output thread has stopped, or has not begun streaming
            // within 10 s.
            if (!WaitForDataflowToStart(wait_for_data_flow_to_start_ms))
            {
                Log.WriteInfo(Logger.LOGS_HOST_APP, "GenerateCheckpoint Data thread is not started.");

                // Capture thread was not started/signaled yet
                return;
            }

            lock (thisLock)
            {
            }
        }

        /// <summary>
        /// Just a wrapper for dataThreadStarted.WaitOne(millisecondsTimeout) that too verifies that the work thread was started, not stopped
        /// </summary>
        /// <param name="millisecondsTimeout">Time to wait before failing on time-out</param>
        /// <returns>True if the work thread was indeed started, false otherwise</returns>
        private bool WaitForDataflowToStart(int millisecondsTimeout = -1)
        {
            // The outcome of the wait is ignored; only the state decides. After a timeout, NONE,
            // LOCALSINKATTACHED or STARTED all give false. The default of -1 waits without limit.
            dataThreadStarted.WaitOne(millisecondsTimeout);

            lock (thisLock)
            {
                switch (state)
                {
                    case State.DATAFLOW:
                        return true;

                    case State.STOPPED:
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Processing thread for the outgoing side of the application
        /// </summary>
        private void OutputDataThreadProc()
        {

            Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc Started");

            try
            {
                // Ensure we're not already asked to stop
                lock (thisLock)
                {
                    // This check waits on thisLock, which AppRequestStart holds while it starts
                    // this thread, so it runs only after RequestStartIncoming has been sent.
                    // dataThreadStarted is set even on this exit path so that Stop and
                    // GenerateCheckpoint wake up. They then see a state other than DATAFLOW and
                    // get false.
                    if (stopCalled || state != State.STARTED)
                    {
                        Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc in a 'stopping' state or not 'started' (stopCalled: {0}, state: {1}). Exiting.", stopCalled, state);
                        dataThreadStarted.Set();
                        throw new OutputDataStopException();
                    }

                    state = State.DATAFLOW;
                    dataThreadStarted.Set();
                }

                bool reset = false;

                while (true)
                {
                    lock (thisLock)
                    {
                        // stopCalled is checked once per pass. A pass already inside
                        // WriteOutputData ends only when that method returns.
                        if (stopCalled)
                        {
                            Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc in a 'stopping' state. Exiting.");

                            throw new OutputDataStopException();
                        }
                    }

                    if (reset)
                    {
                        Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc resetting outgoing stream.");
                        ResetOutgoingStream();
                        clientApp.RequestStartIncoming();
                    }
                    clientApp.SendMediumControlFyiActualProtocol((ushort)clientApp.OutgoingMediumRequestedVersion);
                    clientApp.SendMediumStartSequence();

                    DataStreamingResult result = WriteOutputData();

                    if (result == DataStreamingResult.ERROR)
                    {
                        throw new OutputDataErrorException();
                    }
                    else if (result == DataStreamingResult.STOPPED)
                    {
                        throw new OutputDataStopException();
                    }

                    // A NONE result from WriteOutputData ends one pass without stopping. The next
                    // pass resets the outgoing stream, sends the stop sequence and requests
                    // incoming again before it sends a new start sequence.
                    reset = true;
                }
            }
            catch (OutputDataStopException)
            {
                Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc Got ScreenDataStopException. Exiting.");
            }
            catch (OutputDataErrorException)
            {
                Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc Got ScreenDataErrorException. Exiting.");
            }
            catch (Exception exc)
            {
                Log.WriteException(Logger.LOGS_HOST_APP, exc);
            }



            // Every exit path reaches here, including any caught exception. This ends Stop's wait
            // on dataThreadStopped, and later data-flow waits see STOPPED.
            lock (thisLock)
            {
                state = State.STOPPED;
                dataThreadStopped.Set();
            }

            Log.WriteInfo(Logger.LOGS_HOST_APP, "OutputDataThreadProc Stopped");

        }

        /// <summary>
        /// Processing thread for the incoming side of the application.
        /// </summary>
        private void InputDataThreadProc()
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "InputDataThreadProc Started");

            // With leaveOpen set to true, disposing the reader would not close
            // clientApp.IncomingStream.
            BinaryReader reader = new BinaryReader(clientApp.IncomingStream, Encoding.UTF8, true);
            if (reader == null)
            {
                Log.WriteError(Logger.LOGS_HOST_APP, "InputDataThreadProc Cannot attach to the input stream.");
            }
            else
            {
                ReadInputData(reader);
            }


            Log.WriteInfo(Logger.LOGS_HOST_APP, "InputDataThreadProc Stopped");
        }

        /// <summary>
        /// Override this in inherited classes if you want to handle writing the output data.
        /// </summary>
        protected virtual DataStreamingResult WriteOutputData()
        {
            Log.WriteError(Logger.LOGS_HOST_APP, "WriteOutputData not implemented in {0}", GetType().Name);
            // Returning STOPPED makes the output thread exit after one pass when a derived class
            // does not override this.
            return DataStreamingResult.STOPPED;
        }

        /// <summary>
        /// Override this in inherited classes if you want to handle reading the input data.
        /// </summary>
        /// <param name="reader"></param>
        protected virtual void ReadInputData(BinaryReader reader)
        {
            Log.WriteError(Logger.LOGS_HOST_APP, "ReadInputData not implemented in {0}", GetType().Name);
        }

        /// <summary>
        /// Notifies host service that the application disconnected
        /// </summary>
        private void NotifyApplicationDisconnected()
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "NotifyApplicationDisconnected Called");

            // Notify host we're disconnected
            if (ApplicationDisconnected != null)
                ApplicationDisconnected(this, new AppIdEventArgs(Id));
        }

        /// <summary>
        /// Resets the outgoing stream on the client application and sends the medium stop sequence
        /// </summary>
        private void ResetOutgoingStream()
        {
            clientApp.ResetOutgoingStream();
            clientApp.SendMediumStopSequence();
        }

        /// <summary>
        /// Sends an error to the client
        /// </summary>
        /// <param name="error">Error code to send</param>
        public void SendError(int error)
        {
            Log.WriteInfo(Logger.LOGS_HOST_APP, "SendError(error: 0x{0:x8}) Called", error);

            clientApp.SendError(error);
        }

        /// <summary>
        /// Send an sys_fyi_version_detail message to gatewayclient
        /// </summary>
        public void SendVersionDetail()
        {
            Version v = EvvorioConfig.Global.Version;

            // Each component is cast to ushort. System.Version reports -1 for an unset Build or
            // Revision, which becomes 0xFFFF. Values above 65535 keep only their low 16 bits.
            ushort[] version_detail = {(ushort)v.Major,
                (ushort)v.Minor,
                (ushort)v.Build,
                (ushort) v.Revision};

            ushort platformId = EvvorioPlatformInfo.Global.Handler.PlatformID;
            clientApp.SendSysFyiVersionDetail((ushort)ASF_VERSION_TYPE.ASF_VERSION_TYPE_PROXY,
                platformId,
                version_detail);
        }

        /// <summary>
        /// Send application options to gateway client.
        /// </summary>
        public void SendApplicationOptions()
        {
            APPOPTION[] asfOptions = PhSettings.Settings.Instance.GetApplicationOptions();
            ASF_FYI_APPOPTIONS fyi = new ASF_FYI_APPOPTIONS(asfOptions);
            clientApp.SendApplicationOptions(fyi);
        }

        public class OutputDataStopException : Exception
        {
            public OutputDataStopException()
                : base("Stop was called")
            {
            }
        }

        public class OutputDataErrorException : Exception
        {
            public OutputDataErrorException()
                : base("There was an error in output-data streaming")
            {
            }
        }

        /// <summary>
        /// The state moves from NONE to LOCALSINKATTACHED in Start, to STARTED on the first
        /// RequestStart, to DATAFLOW when the output thread begins, and to STOPPED when that thread
        /// exits.
        /// </summary>
        private enum State
        {
            NONE,
            LOCALSINKATTACHED,
            STARTED,
            DATAFLOW,
            STOPPED
        };

        /// <summary>
        /// NONE from WriteOutputData ends one pass and restarts the stream. STOPPED and ERROR end
        /// the output thread.
        /// </summary>
        public enum DataStreamingResult
        {
            NONE,
            STOPPED,
            ERROR,
        };

        private InstanceLogger instanceLogger;

        /// <summary>
        /// The logger is created on first use and tags log lines with this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(Debug.Log, this);

                return instanceLogger;
            }
        }
    }
}
