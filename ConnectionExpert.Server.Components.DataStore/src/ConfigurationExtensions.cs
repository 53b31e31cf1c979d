using System;
using System.IO;
using Connectivity.Common;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// Extension methods for extracting helpful configuration.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Path to the data store.
        /// </summary>
        public static string DataStorePath(this IConfiguration configuration)
        {
            String fileName = configuration.GetValue(ConfigurationNames.DataStorePath, "IOLibraries.db");
            return fileName.GetConfigurationDataFolderPath();
        }

        /// <summary>
        /// Whether the registry is the source of configuration data
        /// </summary>
        public static Boolean UseRegistrySource(this IConfiguration configuration)
        {
            return configuration.GetValue(ConfigurationNames.DataStoreSourceKey, false);
        }
    }
}
