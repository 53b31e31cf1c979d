/*
 * Reads the VXI FireWire settings from IConfiguration and supplies a default for each key that is
 * not set.
 */
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public static class ConfigurationExtensions
    {
        public static int TimedDiscoveryVxiFirewireMs(this IConfiguration configuration)
        {
            // The default is 1000 * 60 = 60000 ms, one minute.
            return configuration.GetValue(ConfigurationNames.TimedDiscoveryVxiFirewireMs, 1000 * 60);
        }

        public static string VxiFirewireRegistryPath(this IConfiguration configuration)
        {
            return configuration.GetValue(ConfigurationNames.VxiFirewireRegistryPath,
                @"HKLM\SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion\VxiFirewirePnpInfo");
        }

        public static bool DefaultA2432MemUsage(this IConfiguration configuration)
        {
            // If the app settings value parses as a boolean, it becomes the fallback passed to
            // GetValue. For example "True" gives a fallback of true, while a missing or unparsable
            // value such as "yes" gives false.
            string settingAsString = System.Configuration.ConfigurationManager.AppSettings.Get(
                ConfigurationNames.DefaultA2432MemUsage);
            bool settingAsBool = false;
            if (System.Boolean.TryParse(settingAsString, out settingAsBool))
                return configuration.GetValue(ConfigurationNames.DefaultA2432MemUsage, settingAsBool);
            return configuration.GetValue(ConfigurationNames.DefaultA2432MemUsage, false);
        }

    }
}
