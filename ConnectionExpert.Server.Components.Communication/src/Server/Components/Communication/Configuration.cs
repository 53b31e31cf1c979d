using Connectivity.Common;

namespace ConnectionExpert.Server.Components.Communication
{
    /// <summary>
    /// The communication configuration extensions.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Discovery service name.
        /// </summary>
        public static string DiscoveryServiceName(this IConfiguration configuration)
        {
            return configuration.GetValue<string>(
                ConfigurationNames.DiscoveryServiceName,
                "Connectivity.InstrumentDiscoveryService");
        }

        /// <summary>
        /// Discovery service manufacturer.
        /// </summary>
        public static string DiscoveryServiceManufacturer(this IConfiguration configuration)
        {
            return configuration.GetValue<string>(
                ConfigurationNames.DiscoveryServiceManufacturer,
                "Fabrikam");
        }

        /// <summary>
        /// Discovery server description.
        /// </summary>
        public static string DiscoveryServiceDescription(this IConfiguration configuration)
        {
            return configuration.GetValue<string>(
                ConfigurationNames.DiscoveryServiceDescription,
                "The Fabrikam instrument discovery service");
        }
    }

    /// <summary>
    /// The configuration names.
    /// </summary>
    public class ConfigurationNames
    {
        /// <summary>
        /// Discovery service name.
        /// </summary>
        public const string DiscoveryServiceName = "DiscoveryServiceName";

        /// <summary>
        /// Discovery service manufacturer.
        /// </summary>
        public const string DiscoveryServiceManufacturer = "Manufacturer";

        /// <summary>
        /// Discovery service description.
        /// </summary>
        public const string DiscoveryServiceDescription = "DiscoveryServiceDescription";
    }
} 
