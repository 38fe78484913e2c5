using System;
using System.Linq;
using System.Threading;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host;
using Proxy.Mono.Transport.EvvorioNetClient;

// The host's part of a session and no more: a GenericApplication on a gateway connection from one
// peer, with the gateway played by the transport stand-in in stubs/.
var gateway = new ClientApplication(new ClientConnection("Remote Control", "gateway-1|gateway-2",
    new ConnectionPeer("Alice", "alice", "alice-laptop"))) { OutgoingMediumRequestedVersion = 2 };
var application = new GenericApplication(gateway, new ConsoleHost(), HostApplicationType.RemoteControl);
application.ApplicationDisconnected += (sender, e) => Console.WriteLine($"Host: application {e.Id} disconnected");

application.Start();

gateway.RaiseRequestStart();
// The output side starts on a thread of its own.
SpinWait.SpinUntil(() => gateway.Calls.Any(call => call.Name == "SendMediumStartSequence"), 10000);
gateway.RaiseBeginReading();

var bob = new[] { "Bob", "bob", "bob-desktop" };
gateway.RaiseViewerEnteredJoint(new WireProtocolViewerEnteredJointArgs(bob[0], bob[1], bob[2], Guid.NewGuid(), 1));
gateway.RaiseViewerLeftJoint(new WireProtocolViewerLeftJointArgs(bob[0], bob[1], bob[2], Guid.NewGuid(), 1));
gateway.RaiseRestrictRightsExtended(new WireProtocolRestrictRightsExtended(0x0000000f, 0x000000f0));

application.SendVersionDetail();
application.SendApplicationOptions();

gateway.RaiseDisconnected();

Console.WriteLine("Sent to the gateway:");
foreach (var call in gateway.Calls)
{
    Console.WriteLine($"  {call}");
}

/// <summary>
/// Prints what the host is told and lets every peer connect.
/// </summary>
class ConsoleHost : IHostEx
{
    public void UserNotification(string Caption, string Text) =>
        Console.WriteLine($"Host: [{Caption}] {Text}");

    public bool GatewayRequiresPermissionToConnect(string PartnerConnectionId) => true;

    public bool RequestPermissionToConnect(string PartnerConnectionId, IHostApplication Application, string DisplayName)
    {
        Console.WriteLine($"Host: {DisplayName} asks to connect through {PartnerConnectionId}: allowed");
        return true;
    }

    public void ClientApplicationDisconnected(HostApplicationType ApplicationType, string UserName, string Address, Guid ProcessId, string DisplayName) =>
        Console.WriteLine($"Host: {ApplicationType} client disconnected: {DisplayName} ({UserName} at {Address})");

    public void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType) =>
        Console.WriteLine($"Host: viewer {Viewer.DisplayName} joined through {GatewayConnectionPath}");

    public void ViewerLeftJoint(WireProtocolViewerLeftJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType) =>
        Console.WriteLine($"Host: viewer {Viewer.DisplayName} left through {GatewayConnectionPath}");
}
