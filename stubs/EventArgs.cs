// Stand-in for the gateway transport's event arguments (the gateway can't be had here).
using System;

namespace Proxy.Mono.Transport.EvvorioNetClient
{
    public class DisconnectedEventArgs : EventArgs
    {
    }

    public class ErrorEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A viewer of the session: a user (bit 0 of TypeFlags set) or a recording.
    /// </summary>
    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
        public WireProtocolViewerEnteredJointArgs(string DisplayName, string AuthenticatedName, string Address, Guid ProcessId, uint TypeFlags)
        {
            this.DisplayName = DisplayName;
            this.AuthenticatedName = AuthenticatedName;
            this.Address = Address;
            this.ProcessId = ProcessId;
            this.TypeFlags = TypeFlags;
        }

        public string DisplayName { get; private set; }
        public string AuthenticatedName { get; private set; }
        public string Address { get; private set; }
        public Guid ProcessId { get; private set; }
        public uint TypeFlags { get; private set; }
    }

    public class WireProtocolViewerLeftJointArgs : WireProtocolViewerEnteredJointArgs
    {
        public WireProtocolViewerLeftJointArgs(string DisplayName, string AuthenticatedName, string Address, Guid ProcessId, uint TypeFlags)
            : base(DisplayName, AuthenticatedName, Address, ProcessId, TypeFlags)
        {
        }
    }

    public class WireProtocolRestrictRightsExtended : EventArgs
    {
        public WireProtocolRestrictRightsExtended(uint ServiceRightsMask, uint AdminRightsMask)
        {
            this.ServiceRightsMask = ServiceRightsMask;
            this.AdminRightsMask = AdminRightsMask;
        }

        public uint ServiceRightsMask { get; private set; }
        public uint AdminRightsMask { get; private set; }
    }
}
