/*
 * Supplies the NI488 GPIB settings: the discovery poll interval in milliseconds, and a registry
 * path with a fixed default.
 */
using System.Configuration;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.NI488
{
    public static class ConfigurationExtensions
    {
        public static int TimedDiscoveryGpibNi488Ms(this IConfiguration configuration)
        {
            var freq_s = ConfigurationManager.AppSettings.Get(ConfigurationNames.TimedDiscoveryGpibNi488Ms);
            var defaultTime = 15000;
            int num;
            // A parseable app-settings value becomes the fallback passed to GetValue; otherwise
            // the fallback is 15000, so a missing or non-numeric entry such as "abc" yields 15000.
            if (int.TryParse(freq_s, out num))
                return configuration.GetValue(ConfigurationNames.TimedDiscoveryGpibNi488Ms, num);
            return configuration.GetValue(ConfigurationNames.TimedDiscoveryGpibNi488Ms, defaultTime);
        }

        public static string GpibNi488RegistryPath(this IConfiguration configuration)
        {
            return configuration.GetValue(ConfigurationNames.GpibNi488RegistryPath,
                @"HKLM\SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion\GpibNi488PnpInfo");
        }
    }
}
