using Proxy.Mono.Utility;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
}
