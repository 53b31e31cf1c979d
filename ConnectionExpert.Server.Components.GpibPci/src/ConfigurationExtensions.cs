/*
 * Reads the GPIB PCI discovery interval in milliseconds, letting an app setting supply the default
 * and the configuration object take precedence.
 */
using System.Configuration;

using Connectivity.Common;

namespace ConnectionExpert.Server.Components.GpibPci
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Gets the value of GpibPci.TimedDiscoveryMs from IConfiguration object
        /// </summary>
        /// <param name="configuration">IConfiguration object</param>
        /// <returns>value of GpibPci.TimedDiscoveryMs</returns>
        public static int TimedDiscoveryGpibPciMs(this IConfiguration configuration)
        {
            var prefValueStr = ConfigurationManager.AppSettings.Get(ConfigurationNames.TimedDiscoveryGpibPciMs);
            int prefValue = 15000;
            // A failed TryParse leaves prefValue at 0, so the fallback call passes 15000 again
            // instead of using prefValue.
            if (int.TryParse(prefValueStr, out prefValue))
            {
                return configuration.GetValue<int>(ConfigurationNames.TimedDiscoveryGpibPciMs, prefValue);
            }
            return configuration.GetValue<int>(ConfigurationNames.TimedDiscoveryGpibPciMs, 15000);
        }
    }
}
