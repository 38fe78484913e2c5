/*
 * Proxy configuration with no proxies and no cache. Every URL gets an empty list without the
 * callback being called, and the last connect method is never kept.
 */
using System;

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    public class WebProxyConfiguration : IWebProxyConfiguration
    {
        public WebProxyConfiguration() { }
        public ProxyServerDef[] GetWebProxiesForUrl(Uri Url, ProxyListCompleteHandler Callback)
        {
            return new ProxyServerDef[]{ };
        }

        public void SetLastConnectMethodForUrl(Uri TargetUrl, ProxyServerDef ProxyServer)
        {
        }
        public ProxyServerDef? GetLastConnectMethodForUrl(Uri TargetUrl)
        {
            return null;
        }
        public void ClearConnectMethodCache()
        {
        }
    }
}
