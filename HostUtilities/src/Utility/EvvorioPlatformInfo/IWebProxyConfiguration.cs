using System;

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    /// <summary>
    /// A web proxy through which a URL can be reached.
    /// </summary>
    public class ProxyServerDef
    {
    }

    public delegate void ProxyListCompleteHandler(ProxyServerDef[] Proxies);

    public interface IWebProxyConfiguration
    {
        ProxyServerDef[] GetWebProxiesForUrl(Uri Url, ProxyListCompleteHandler Callback);
        void SetLastConnectMethodForUrl(Uri TargetUrl, ProxyServerDef ProxyServer);
        ProxyServerDef GetLastConnectMethodForUrl(Uri TargetUrl);
        void ClearConnectMethodCache();
    }
}
