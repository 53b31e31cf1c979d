namespace ConnectionExpert.Server.Components.GPIB
{
    using System.Configuration;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;

    /// <summary>
    /// Constants for interacting with .NET Core configuration system
    /// </summary>
    public class ConfigurationNames
    {
        /// <summary>
        /// Time between background id checks in milliseconds. 0 or negative disables timed discovery.
        /// </summary>
        public const string TimedDiscoveryGpibUsbMs = "GpibUsb.TimedDiscoveryMs"; // This has to match the name in TimedDiscoveryGpibUsb

        /// <summary>
        /// Path to the registry key that contains the GpibUsb Agent
        /// </summary>
        public const string GpibUsbRegistryPath = "GpibUsb.Registry_Path"; // This has to match the name in ConfigurationDll
    }

    /// <summary>
    /// Configuration Extensions
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Get the setting for TimeDiscovery from configuration.
        /// </summary>
        /// <param name="configuration">The configuration to read</param>
        /// <returns>The value of TimeDiscovery</returns>
        public static int TimedDiscoveryGpibUsbMs(this IConfiguration configuration)
        {
            string val = ConfigurationManager.AppSettings.Get(ConfigurationNames.TimedDiscoveryGpibUsbMs);
            var defaultPollTime = 15000;
            bool ok = int.TryParse(val, out defaultPollTime);

            if (ok)
            {
                return configuration.GetValue(ConfigurationNames.TimedDiscoveryGpibUsbMs, defaultPollTime);
            }
            else
            {
                return configuration.GetValue(ConfigurationNames.TimedDiscoveryGpibUsbMs, 15000);
            }
        }

        //Path to the GpibUsb registry key
        /// <summary>
        /// Get the setting for GpibUsbRegistryPath from configuration.
        /// </summary>
        /// <param name="configuration">The configuration to read.</param>
        /// <returns>The value of GpibUsbRegistryPath.</returns>
        public static string GpibUsbRegistryPath(this IConfiguration configuration)
        {
            string val = ConfigurationManager.AppSettings.Get(ConfigurationNames.GpibUsbRegistryPath);
            return configuration.GetValue(ConfigurationNames.GpibUsbRegistryPath, val ?? @"HKLM\SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion\GpibUsbPnpInfo");
        }
    }
}
