// Stand-in for the host program's settings, which are not part of this project: it hands back
// the application options the host program gave it, none until then.
using Proxy.Mono.Transport.EvvorioNetClient.Asf;

namespace PhSettings
{
    public class Settings
    {
        public static Settings Instance { get; } = new Settings();

        public APPOPTION[] ApplicationOptions { get; set; } = new APPOPTION[0];

        public APPOPTION[] GetApplicationOptions()
        {
            return ApplicationOptions;
        }
    }
}
