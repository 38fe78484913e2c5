/*
 * Reports host facts for a Linux machine: user and machine names, the OS name and version from
 * parsed os-release data, network addresses, the session id and a random per-instance client code.
 * The OS data is read once in the constructor. The version string is cached and parsed into a
 * Version, which in turn yields a 16-bit platform id. Several members return fixed values: no
 * domain controller, no web proxies, 2048-bit key lengths and root as the system user.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    public class EvvorioPlatformInfoLinux : IEvvorioPlatformInfoHandler
    {
        /// <summary>
        /// Null when the host is not Linux or has no os-release file; members then fall back to
        /// defaults.
        /// </summary>
        private OsVersionInfo? versionInfo_;
        public EvvorioPlatformInfoLinux()
        {
            versionInfo_ = OsVersionInfo.GetOsVersion();
        }
        #region User Information

        public string CurrentUsername
        {
            get{
                return System.Environment.UserName;
            }
        }

        public string MachineName
        {
            get
            {
                return LinuxComputerName;
            }
        }
        internal static string LinuxComputerName
        {
            get
            {
                return System.Environment.MachineName;
            }
        }
        #endregion

        #region Platform Information
        private string versionString_ = "";
        public string PlatformVersionAsString
        {
            get
            {

                // An empty cache, whether initial or set through the setter, triggers a fresh
                // read. A missing version id becomes "Unknown".
                if (versionString_ == "")
                    versionString_ = versionInfo_?.VersionId ?? "Unknown";

                return versionString_.Trim();

            }
            set
            {
                versionString_ = value;
            }

        }
        public string PlatformName
        {
            get
            {
                return versionInfo_?.PrettyName ?? "Linux";
            }
        }

        public Version PlatformVersion
        {
            get
            {
                // For example, "22.04" splits into two parts and gives 22.4.0, while "Unknown" is
                // one part and falls to the default 10.0.0. A part that is not an integer makes
                // int.Parse throw.
                string[] verInfo = this.PlatformVersionAsString.Split('.');

                switch (verInfo.Length)
                {
                    case 4:
                        return new Version(int.Parse(verInfo[0].Trim()), int.Parse(verInfo[1].Trim()), int.Parse(verInfo[3].Trim()));
                    case 3:
                        return new Version(int.Parse(verInfo[0].Trim()), int.Parse(verInfo[1].Trim()), int.Parse(verInfo[2].Trim()));
                    case 2:
                        return new Version(int.Parse(verInfo[0].Trim()), int.Parse(verInfo[1].Trim()), 0);
                    default:
                        return new Version(10, 0, 0);
                }
            }
        }

        public UInt16 PlatformID
        {
            // PLATFORM_ID is Win specific, but...
            get
            {
                // Major 10 puts the minor in the low bits of 0xE000. Otherwise each major from 11
                // up takes a block of 16 above 0xE100, with the minor capped at 15, so version
                // 22.4 gives 0xE100 + 16 × 11 + 4 = 0xE1B4.
                if (PlatformVersion.Major == 10)
                    return (UInt16)(0xE000 | PlatformVersion.Minor); // 0xE000 mask is out of reserved error reports
                else
                    return (UInt16)(0xE100 + 16 * (PlatformVersion.Major - 11) + Math.Min(PlatformVersion.Minor, 15));
            }
        }

        public string PlatformVersionName
        {
            get
            {
                return PlatformName;
            }
        }
        #endregion

        #region Network Layer / TCP Information
        public string FullyQualifiedDomainName
        {
            get { return System.Net.Dns.GetHostName(); }
        }
        public string MACAddresses
        {
            get
            {
                ArrayList mac = new ArrayList();
                
                // Each address is the hexadecimal string from PhysicalAddress.ToString. Empty ones
                // are skipped, duplicates appear once, and the results are joined with commas.
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    String phy = n.GetPhysicalAddress().ToString();

                    if (phy.Length > 0 && !mac.Contains(phy))
                        mac.Add(phy);
                }

                return String.Join(",", mac.ToArray());
            }
        }
        public int SessionId
        {
            get
            {
                try
                {
                    // Where the runtime cannot report a session id, 0 is returned instead of an
                    // exception.
                    return System.Diagnostics.Process.GetCurrentProcess().SessionId;
                }
                catch(System.NotSupportedException)
                {
                    return 0; // Linux does not support sessions
                }
                catch(System.NotImplementedException)
                {
                    return 0; // Not all flavors of Linux support this.
                }
            }
        }

        public bool IsDCReachable
        {
            get {
                return false;
            }
        }
        public IWebProxyConfiguration WebProxyConfiguration
        {
            get {
                return new WebProxyConfiguration();
            }
        }

        public string IPv4Address
        {
            get
            {
                string ipAddress = "";
                NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in nics)
                {

                    // Interfaces whose state is Unknown are included as well as those that are Up.
                    if (adapter.OperationalStatus == OperationalStatus.Up || adapter.OperationalStatus == OperationalStatus.Unknown)
                    {
                        IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                        foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // we don't consider loopback as a valid ip connection
                                if (!ip.Address.Equals(IPAddress.Loopback))
                                {
                                    ipAddress = ip.Address.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    if (ipAddress != "")
                    {
                        break;
                    }

                }
                return ipAddress;

            }
        }
        #endregion

        public void GetConnectionNegotiatorEncryptionKeyLengths(out uint Min, out uint Max, out uint Desired)
        {
            Min = 2048;
            Max = 2048;
            Desired = 2048;
        }

        #region Client Uniqueness

        object clientUniqueCodeCachedSync = new object();
        private string clientUniqueCodeCached;
        public string ClientUniqueCode
        {
            get
            {
                // The code is created on first read and then reused for this instance's lifetime;
                // a new instance gets a different code.
                lock (clientUniqueCodeCachedSync)
                {
                    if (String.IsNullOrEmpty(clientUniqueCodeCached))
                    {
                        clientUniqueCodeCached = CreateRandomizedString(30);
                        
                    }

                    return clientUniqueCodeCached;
                }
            }
        }

        String CreateRandomizedString(int nLength)
        {

            System.Security.Cryptography.RandomNumberGenerator rngenerator = 
                System.Security.Cryptography.RandomNumberGenerator.Create();

            // Rounds the length up to whole 4-character Base64 groups of 3 bytes each, so no
            // padding appears. For example, 30 gives 8 groups, 24 random bytes and a 32-character
            // string.
            int n4 = (nLength + 3) / 4;
            int n3 = 3 * n4;
            byte[] cbuffer = new byte[n3];

            rngenerator.GetBytes(cbuffer);
            return System.Convert.ToBase64String(cbuffer);

        }

        #endregion


        public string SystemUserName
        {
            get
            {
                return "root";
            }
        }
    }
}
