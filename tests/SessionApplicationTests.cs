using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PhSettings;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;
using Proxy.Mono.Utility.EvvorioConfig;
using Proxy.Mono.Utility.EvvorioPlatformInfo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The host program's side: records what it is told and answers permission requests.
    /// </summary>
    class TestHost : IHostEx
    {
        public bool RequiresPermission = true;
        public bool GrantsPermission = true;
        public readonly List<string> Told = new List<string>();

        void Tell(string text) { lock (Told) { Told.Add(text); } }

        public void UserNotification(string Caption, string Text) => Tell($"notification: {Text}");
        public bool GatewayRequiresPermissionToConnect(string PartnerConnectionId) { Tell($"requires? {PartnerConnectionId}"); return RequiresPermission; }
        public bool RequestPermissionToConnect(string PartnerConnectionId, IHostApplication Application, string DisplayName) { Tell($"permission? {PartnerConnectionId} {DisplayName}"); return GrantsPermission; }
        public void ClientApplicationDisconnected(HostApplicationType ApplicationType, string UserName, string Address, Guid ProcessId, string DisplayName) => Tell($"disconnected: {DisplayName}|{UserName}|{Address}|{ProcessId}");
        public void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType) => Tell($"entered: {Viewer.DisplayName} via {GatewayConnectionPath}");
        public void ViewerLeftJoint(WireProtocolViewerLeftJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType) => Tell($"left: {Viewer.DisplayName} via {GatewayConnectionPath}");
    }

    /// <summary>
    /// A session application that asks permission to connect and streams the given passes.
    /// </summary>
    class TestApplication : GenericApplication
    {
        readonly Queue<DataStreamingResult> passes;
        public TestApplication(ClientApplication gateway, IHost host, params DataStreamingResult[] passes)
            : base(gateway, host, HostApplicationType.RemoteControl)
        {
            this.passes = new Queue<DataStreamingResult>(passes);
        }

        protected override bool AppSupportsPermissionToConnect() => true;
        protected override DataStreamingResult WriteOutputData() => passes.Count > 0 ? passes.Dequeue() : DataStreamingResult.STOPPED;
        public bool Admin(uint right) => HasAdminRight((HostAdminRights)right);
        public bool Service(uint right) => HasServiceRight((HostServiceRights)right);
    }

    public class SessionApplicationTests
    {
        readonly ClientApplication gateway = new ClientApplication(new ClientConnection("app", "hop-1|hop-2",
            new ConnectionPeer("Alice", "alice", "alice-pc"))) { OutgoingMediumRequestedVersion = 3 };
        readonly TestHost host = new TestHost();

        IEnumerable<string> CallNames => gateway.Calls.Select(call => call.Name);

        void RequestStartAndWaitFor(string call)
        {
            gateway.RaiseRequestStart();
            Assert.True(SpinWait.SpinUntil(() => CallNames.Contains(call), 10000), string.Join(", ", CallNames));
        }

        [Fact]
        public void StartAttachesTheSinkAndTellsTheHost()
        {
            new GenericApplication(gateway, host, HostApplicationType.RemoteControl).Start();
            Assert.Equal(new[] { "LocalSinkAttached" }, CallNames);
            Assert.Equal(new[] { "notification: Session opened by: Alice." }, host.Told);
        }

        [Fact]
        public void RequestStartStartsTheOutputSideUntilItStops()
        {
            var application = new TestApplication(gateway, host, GenericApplication.DataStreamingResult.NONE);
            host.RequiresPermission = false;
            application.Start();
            RequestStartAndWaitFor("SendMediumStopSequence");
            Assert.True(SpinWait.SpinUntil(() => CallNames.Count(name => name == "SendMediumStartSequence") == 2, 10000));

            Assert.Equal(new[] { "LocalSinkAttached", "SetWaitingForPermissionToConnect", "RequestStartIncoming", "SendMediumControlFyiActualProtocol", "SendMediumStartSequence",
                "ResetOutgoingStream", "SendMediumStopSequence", "RequestStartIncoming", "SendMediumControlFyiActualProtocol", "SendMediumStartSequence" }, CallNames);
            Assert.Equal(new object[] { (ushort)3 }, gateway.Calls[3].Values);
            Assert.Equal(new[] { "notification: Session opened by: Alice.", "requires? hop-1", "permission? hop-1 Alice" }, host.Told);

            Assert.True(application.Stop());
            Assert.Equal("Close", gateway.Calls.Last().Name);
        }

        [Fact]
        public void PermissionToConnectRefusedAndGranted()
        {
            var application = new TestApplication(gateway, host);
            host.GrantsPermission = false;
            application.Start();
            RequestStartAndWaitFor("SendError");
            var calls = gateway.Calls;
            Assert.Equal(new object[] { true }, calls[1].Values);
            Assert.Equal("SendSysFyiShowMessage", calls[2].Name);
            Assert.Equal(new object[] { (uint)SysFyiMsgCaptionTextValues.FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTCAPTION,
                (ushort)SysFyiMsgCaptionTextValues.FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTTEXT, "" }, calls[2].Values);
            Assert.Equal(new object[] { false }, calls[3].Values);
            Assert.Equal(new object[] { unchecked((int)ASF_ERROR_CODE.ASF_E_ADMIN_CONSOLE_CONNECT) }, calls[4].Values);
            Assert.DoesNotContain("RequestStartIncoming", CallNames);

            host.GrantsPermission = true;
            RequestStartAndWaitFor("RequestStartIncoming");
            Assert.Equal(new object[] { false }, gateway.Calls[7].Values);
            Assert.Equal("RequestStartIncoming", gateway.Calls[8].Name);
        }

        [Fact]
        public void ViewersAreToldToTheHostAndKept()
        {
            var application = new GenericApplication(gateway, host, HostApplicationType.RemoteControl);
            var user = new WireProtocolViewerEnteredJointArgs("Bob", "bob", "bob-pc", Guid.NewGuid(), 1);
            var recording = new WireProtocolViewerLeftJointArgs("Rec", "Rec", "rec-host", Guid.NewGuid(), 0);

            gateway.RaiseViewerEnteredJoint(user);
            gateway.RaiseViewerEnteredJoint(recording);
            gateway.RaiseViewerLeftJoint(recording);

            Assert.Equal(new[]
            {
                "entered: Bob via Alice",
                "notification: User \"Bob (authenticated as bob)\" at \"bob-pc\" has joined the Gateway-based connection.",
                "entered: Rec via Alice",
                "notification: Recording has started on Gateway-based connection.",
                "left: Rec via Alice",
                "notification: Recording has ended on Gateway-based connection.",
            }, host.Told);
            Assert.Equal(new[] { user, recording }, application.JoinedViewers);
        }

        [Fact]
        public void RestrictedRightsOnlyNarrow()
        {
            var application = new TestApplication(gateway, host);
            Assert.True(application.Admin(0xffffffff));

            gateway.RaiseRestrictRightsExtended(new WireProtocolRestrictRightsExtended(0x0000000f, 0x00000006));
            gateway.RaiseRestrictRightsExtended(new WireProtocolRestrictRightsExtended(0x000000f3, 0xffffffff));

            Assert.True(application.Service(0x3));
            Assert.False(application.Service(0x4));
            Assert.True(application.Admin(0x6));
            Assert.False(application.Admin(0x7));
        }

        [Fact]
        public void DisconnectAndFailureStopOnce()
        {
            var application = new GenericApplication(gateway, host, HostApplicationType.RemoteControl);
            int disconnected = 0;
            application.ApplicationDisconnected += (sender, e) => { Assert.Equal(application.Id, e.Id); disconnected++; };
            var one = new WireProtocolViewerEnteredJointArgs("Bob", "bob", "bob-pc", Guid.NewGuid(), 1);
            var two = new WireProtocolViewerEnteredJointArgs("Carol", "carol", "carol-pc", Guid.NewGuid(), 1);
            gateway.RaiseViewerEnteredJoint(one);
            gateway.RaiseViewerEnteredJoint(two);
            host.Told.Clear();

            gateway.RaiseDisconnected();
            gateway.RaiseGeneralFailureError();

            Assert.Equal(1, disconnected);
            Assert.Equal(1, CallNames.Count(name => name == "Close"));
            Assert.Equal(new[] { $"disconnected: Bob|bob|bob-pc|{one.ProcessId}", $"disconnected: Carol|carol|carol-pc|{two.ProcessId}", "notification: Session closed." }, host.Told);

            var alone = new ClientApplication(gateway.CurrentConnection);
            var noViewers = new TestHost();
            _ = new GenericApplication(alone, noViewers, HostApplicationType.RemoteControl);
            alone.RaiseGeneralFailureError();
            alone.RaiseDisconnected();
            Assert.Equal(new[] { $"disconnected: |alice|alice-pc|{Guid.Empty}", "notification: Session closed." }, noViewers.Told);
        }

        [Fact]
        public void VersionErrorAndOptionsAreSent()
        {
            var application = new GenericApplication(gateway, host, HostApplicationType.RemoteControl);
            var options = new[] { new APPOPTION(), new APPOPTION() };
            Settings.Instance.ApplicationOptions = options;
            try
            {
                application.SendVersionDetail();
                application.SendError(-7);
                application.SendApplicationOptions();
            }
            finally
            {
                Settings.Instance.ApplicationOptions = new APPOPTION[0];
            }

            Version version = typeof(EvvorioConfig).Assembly.GetName().Version;
            var calls = gateway.Calls;
            Assert.Equal((ushort)ASF_VERSION_TYPE.ASF_VERSION_TYPE_PROXY, calls[0].Values[0]);
            Assert.Equal(EvvorioPlatformInfo.Global.Handler.PlatformID, calls[0].Values[1]);
            Assert.Equal(new ushort[] { (ushort)version.Major, (ushort)version.Minor, (ushort)version.Build, (ushort)version.Revision }, calls[0].Values[2]);
            Assert.Equal(new object[] { -7 }, calls[1].Values);
            Assert.Same(options, ((ASF_FYI_APPOPTIONS)calls[2].Values[0]).Options);
        }
    }
}
