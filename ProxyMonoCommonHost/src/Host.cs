using System;
using Proxy.Mono.Transport.EvvorioNetClient;

namespace Proxy.Mono.Common.Host
{
    //Host Interfaces
    public enum WindowAppearance
    {
        /// <summary>Hide the window</summary>
        windowHide = 0x0,
        /// <summary>Shows only an icon</summary>
        windowIcon = 0x2,
    }
    /// <summary>
    /// Each value is a distinct bit, so effects combine with bitwise OR even without a Flags
    /// attribute.
    /// </summary>
    public enum VisualEffectsFlags
    {
        veNone = 0x00,
        veActiveDesktop = 0x01,
        veWallPaper = 0x02,
        veMouseEffects = 0x04,
        veFontSmoothing = 0x08,
        veWindowEffects = 0x10,
        veFullDrag = 0x20,
        veScreenSaver = 0x40,
        /// <summary>
        /// Every effect below 0x80, so it equals 0x7F.
        /// </summary>
        v50_veAllEffects = veActiveDesktop | veWallPaper | veMouseEffects | veFontSmoothing | veWindowEffects | veFullDrag | veScreenSaver,
        veAeroGlass = 0x80,
        /// <summary>
        /// Adds glass to the set above, giving 0xFF.
        /// </summary>
        veAllEffects = v50_veAllEffects | veAeroGlass
    }
    /// <summary>
    /// The host program, as a session application sees it.
    /// </summary>
    public interface IHost
    {
        void UserNotification(string Caption, string Text);
        bool GatewayRequiresPermissionToConnect(string PartnerConnectionId);
        bool RequestPermissionToConnect(string PartnerConnectionId, IHostApplication Application, string DisplayName);
    }

    /// <summary>
    /// What the host program is told of the viewers of a session. The host program implements it
    /// and hands it to its session applications as their IHost.
    /// </summary>
    public interface IHostEx : IHost
    {
        void ClientApplicationDisconnected(HostApplicationType ApplicationType, string UserName, string Address, Guid ProcessId, string DisplayName);
        void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType);
        void ViewerLeftJoint(WireProtocolViewerLeftJointArgs Viewer, string GatewayConnectionPath, HostApplicationType ApplicationType);
    }

    /// <summary>
    /// A session application, as the host program sees it.
    /// </summary>
    public interface IHostApplication
    {
        void Start();
        bool Stop();
        Guid Id { get; }
        event EventHandler<AppIdEventArgs> ApplicationDisconnected;
    }

    public enum HostApplicationType
    {
        RemoteControl
    }

    public class AppIdEventArgs : EventArgs
    {
        public AppIdEventArgs(Guid Id)
        {
            this.Id = Id;
        }

        public Guid Id { get; private set; }
    }

    /// <summary>
    /// Bits of the administrative rights the gateway grants.
    /// </summary>
    public enum HostAdminRights : uint
    {
    }

    /// <summary>
    /// Bits of the service rights the gateway grants.
    /// </summary>
    public enum HostServiceRights : uint
    {
    }
}
