/*
 * Reads the Linux os-release file into name, version id, pretty name and codename fields. It
 * returns null on other platforms or when the file is absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
public class OsVersionInfo
{
    public string Name { get; private set; }
    public string VersionId { get; private set; }
    public string PrettyName { get; private set; }
    public string VersionCodename { get; private set; }

    // Method to get OS version information
    public static OsVersionInfo? GetOsVersion()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) // Check if the OS is Linux
        {
            string osVersionFile = "/etc/os-release";
            if (System.IO.File.Exists(osVersionFile))
            {
                var lines = System.IO.File.ReadAllLines(osVersionFile);
                OsVersionInfo versionInfo = new OsVersionInfo();
                // Only lines with exactly one '=' are kept, so a value containing '=' is dropped.
                // Surrounding double quotes are trimmed, and a key repeated in the file makes
                // ToDictionary throw.
                var osReleaseValues = lines
                    .Select(line => line.Split('='))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1].Trim('"'));

                // GetValueOrDefault leaves a field null when its key is missing.
                versionInfo.Name = osReleaseValues.GetValueOrDefault("NAME");
                versionInfo.VersionId = osReleaseValues.GetValueOrDefault("VERSION_ID");
                versionInfo.PrettyName = osReleaseValues.GetValueOrDefault("PRETTY_NAME");
                versionInfo.VersionCodename = osReleaseValues.GetValueOrDefault("VERSION_CODENAME");

                return versionInfo;
            }
        }
        return null;
    }
};
}
