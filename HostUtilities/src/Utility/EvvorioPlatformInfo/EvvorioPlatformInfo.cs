namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    public class EvvorioPlatformInfo
    {
        public static EvvorioPlatformInfo Global { get; } = new EvvorioPlatformInfo();

        /// <summary>
        /// Linux is the only platform, so its handler is the one.
        /// </summary>
        public IEvvorioPlatformInfoHandler Handler { get; } = new EvvorioPlatformInfoLinux();
    }
}
