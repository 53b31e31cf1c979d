namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// Defined names for settings.
    /// </summary>
    public class ConfigurationNames
    {
        /// <summary>
        /// Filename of the persisted data store.
        /// </summary>
        public const string DataStorePath = "DataStore.DataFilePath";

        /// <summary>
        /// Key used to lookup the source of configuration data.
        /// </summary>
        public const string DataStoreSourceKey = "DataStore.Source";
    }
}
