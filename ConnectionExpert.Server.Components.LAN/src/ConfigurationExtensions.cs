/*
 * Extension methods that read the TCP/IP discovery settings from IConfiguration. For three of
 * them, an appSettings entry under the same key replaces the built-in fallback handed to GetValue.
 * The local HiSLIP interval reads only the configuration.
 */
using Connectivity.Common;
using System;
using System.Configuration;

namespace ConnectionExpert.Server.Components.LAN
{
    public static class ConfigurationExtensions
    {
        public static bool AutoDiscoverDevicesTcpip(this IConfiguration configuration)
        {

            // Allow for an app setting to force this to false:
            const bool DEFAULT_AUTO_DISCOVER = true;
            var appSetting = ConfigurationManager.AppSettings.Get(ConfigurationNames.AutoDiscoverDevicesTcpip);
            var retVal = DEFAULT_AUTO_DISCOVER;
            // TryParse sets retVal to false when parsing fails, which is why the fallback below
            // uses the constant. For example, an appSetting of "False" makes false the fallback,
            // while a missing setting or "yes" keeps true.
            if (Boolean.TryParse(appSetting, out retVal))
                return configuration.GetValue(ConfigurationNames.AutoDiscoverDevicesTcpip, retVal);
            return configuration.GetValue(ConfigurationNames.AutoDiscoverDevicesTcpip, DEFAULT_AUTO_DISCOVER);
        }
        public static bool AutoPollForDevicesTcpip(this IConfiguration configuration)
        {
            // Allow for an app setting to force this to true:
            const bool DEFAULT_AUTO_POLL = false;
            var appSetting = ConfigurationManager.AppSettings.Get(ConfigurationNames.AutoPollForDevicesTcpip);
            var retVal = DEFAULT_AUTO_POLL;
            // For example, an app setting of "true" makes true the fallback passed to GetValue. A
            // missing or unparsable setting falls back to false.
            if (Boolean.TryParse(appSetting, out retVal))
                return configuration.GetValue(ConfigurationNames.AutoPollForDevicesTcpip, retVal);
            return configuration.GetValue(ConfigurationNames.AutoPollForDevicesTcpip, DEFAULT_AUTO_POLL);
        }
        public static int TimedDiscoveryTcpipVxi11Ms(this IConfiguration configuration)
        {

            const int DEFAULT_TIMED_DISCOVERY = -1;
            var appSetting = ConfigurationManager.AppSettings.Get(ConfigurationNames.TimedDiscoveryTcpipVxi11Ms);
            var retVal = DEFAULT_TIMED_DISCOVERY;
            // When parsing fails, retVal is left at 0, so the fallback below must use the
            // constant. For example, "30000" becomes the fallback, but "abc" gives -1.
            if (int.TryParse(appSetting, out retVal))
                return configuration.GetValue(ConfigurationNames.TimedDiscoveryTcpipVxi11Ms, retVal);
            return configuration.GetValue(ConfigurationNames.TimedDiscoveryTcpipVxi11Ms, DEFAULT_TIMED_DISCOVERY);
        }
        public static int TimedDiscoveryLocalHislipMs(this IConfiguration configuration)
        {
            // The value is in milliseconds, so the default is 15 seconds.
            const int DEFAULT_TIMED_DISCOVERY = 15000;
            return configuration.GetValue(ConfigurationNames.TimedDiscoveryLocalHislipMs, DEFAULT_TIMED_DISCOVERY);
        }
    }
}
