// Stand-in for the gateway transport's client application. The gateway is a server that commands
// other machines and can't be had here: this records, in order and with their values, the calls a
// session application makes to the gateway, and raises the gateway's events when the host asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;

namespace Proxy.Mono.Transport.EvvorioNetClient
{
    /// <summary>
    /// The party at the other end of the gateway connection.
    /// </summary>
    public class ConnectionPeer
    {
        public ConnectionPeer(string DisplayName, string UserName, string Address)
        {
            this.DisplayName = DisplayName;
            this.UserName = UserName;
            this.Address = Address;
        }

        public string DisplayName { get; private set; }
        public string UserName { get; private set; }
        public string Address { get; private set; }
    }

    public class ClientConnection
    {
        /// <param name="Reference">The gateway connection path, hops separated by '|'.</param>
        public ClientConnection(string Application, string Reference, ConnectionPeer Peer)
        {
            this.Application = Application;
            this.Reference = Reference;
            this.Peer = Peer;
        }

        public string Application { get; private set; }
        public string Reference { get; private set; }
        public ConnectionPeer Peer { get; private set; }
    }

    /// <summary>
    /// One call made to the gateway.
    /// </summary>
    public record GatewayCall(string Name, object[] Values)
    {
        public override string ToString()
        {
            return $"{Name}({string.Join(", ", Values.Select(v => v is Array a ? $"[{string.Join(", ", a.Cast<object>())}]" : v))})";
        }
    }

    public class ClientApplication : IAsfMediumHandlerIncoming
    {
        private readonly List<GatewayCall> calls = new List<GatewayCall>();

        public ClientApplication(ClientConnection Connection)
        {
            CurrentConnection = Connection;
        }

        public ClientConnection CurrentConnection { get; private set; }

        public Stream IncomingStream { get; } = new MemoryStream();

        public int OutgoingMediumRequestedVersion { get; set; }

        /// <summary>
        /// The calls made so far, oldest first.
        /// </summary>
        public List<GatewayCall> Calls
        {
            get { lock (calls) { return new List<GatewayCall>(calls); } }
        }

        #region Events and the gateway's side of them
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;
        public event EventHandler<EventArgs> MediumStart;
        public event EventHandler<EventArgs> RequestStart;
        public event EventHandler<EventArgs> BeginReading;
        public event MediumHandlerIncomingEventHandler MediumHandlerIncomingStopped;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolRestrictRightsExtended> RestrictRightsExtended;

        public void RaiseDisconnected() => Disconnected?.Invoke(this, new DisconnectedEventArgs());
        public void RaiseGeneralFailureError() => GeneralFailureError?.Invoke(this, new ErrorEventArgs());
        public void RaiseMediumStart() => MediumStart?.Invoke(this, EventArgs.Empty);
        public void RaiseRequestStart() => RequestStart?.Invoke(this, EventArgs.Empty);
        public void RaiseBeginReading() => BeginReading?.Invoke(this, EventArgs.Empty);
        public void RaiseMediumHandlerIncomingStopped() => MediumHandlerIncomingStopped?.Invoke(this);
        public void RaiseViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer) => ViewerEnteredJoint?.Invoke(this, Viewer);
        public void RaiseViewerLeftJoint(WireProtocolViewerLeftJointArgs Viewer) => ViewerLeftJoint?.Invoke(this, Viewer);
        public void RaiseRestrictRightsExtended(WireProtocolRestrictRightsExtended Rights) => RestrictRightsExtended?.Invoke(this, Rights);
        #endregion

        #region Calls to the gateway
        public void LocalSinkAttached() => Record(nameof(LocalSinkAttached));
        public void Close(bool Graceful) => Record(nameof(Close), Graceful);
        public void SetWaitingForPermissionToConnect(bool Waiting) => Record(nameof(SetWaitingForPermissionToConnect), Waiting);
        public void SendSysFyiShowMessage(uint Caption, ushort Text, string Message) => Record(nameof(SendSysFyiShowMessage), Caption, Text, Message);
        public void SendError(int Error) => Record(nameof(SendError), Error);
        public void RequestStartIncoming() => Record(nameof(RequestStartIncoming));
        public void SendMediumControlFyiActualProtocol(ushort Protocol) => Record(nameof(SendMediumControlFyiActualProtocol), Protocol);
        public void SendMediumStartSequence() => Record(nameof(SendMediumStartSequence));
        public void ResetOutgoingStream() => Record(nameof(ResetOutgoingStream));
        public void SendMediumStopSequence() => Record(nameof(SendMediumStopSequence));
        public void SendSysFyiVersionDetail(ushort VersionType, ushort PlatformId, ushort[] VersionDetail) => Record(nameof(SendSysFyiVersionDetail), VersionType, PlatformId, VersionDetail);
        public void SendApplicationOptions(ASF_FYI_APPOPTIONS Options) => Record(nameof(SendApplicationOptions), Options);
        #endregion

        private void Record(string Name, params object[] Values)
        {
            lock (calls)
            {
                calls.Add(new GatewayCall(Name, Values));
            }
        }
    }
}
