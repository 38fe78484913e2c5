using System;

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    /// <summary>
    /// What the host knows of the platform, the user and the network it runs on.
    /// </summary>
    public interface IEvvorioPlatformInfoHandler
    {
        string CurrentUsername { get; }
        string MachineName { get; }
        string PlatformVersionAsString { get; set; }
        string PlatformName { get; }
        Version PlatformVersion { get; }
        UInt16 PlatformID { get; }
        string PlatformVersionName { get; }
        string FullyQualifiedDomainName { get; }
        string MACAddresses { get; }
        int SessionId { get; }
        bool IsDCReachable { get; }
        IWebProxyConfiguration WebProxyConfiguration { get; }
        string IPv4Address { get; }
        void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired);
        string ClientUniqueCode { get; }
        string SystemUserName { get; }
    }
}
