using System;

namespace Proxy.Mono.Utility.EvvorioConfig
{
    public class EvvorioConfig
    {
        public static EvvorioConfig Global { get; } = new EvvorioConfig();

        /// <summary>
        /// The product version, which is this assembly's version.
        /// </summary>
        public Version Version
        {
            get { return typeof(EvvorioConfig).Assembly.GetName().Version; }
        }
    }
}
