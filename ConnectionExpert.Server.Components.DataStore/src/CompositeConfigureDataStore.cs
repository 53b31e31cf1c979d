using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using System;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    ///     This is the composite configure data store. It will configure which
    ///     store is used based on the configuration source.
    /// </summary>
    public class CompositeConfigureDataStore : IConfigureDataStore
    {
        #region Private Data

        private readonly IServiceProvider mServiceProvider;

        #endregion // Private Data

        #region Constructors

        public CompositeConfigureDataStore(IServiceProvider serviceProvider)
        {
            //////////////////////////////////////////////////////////////////
            // Note on using serviceProvider here.  It is the raw process
            // container.  There are potential issues if you get things from
            // the process container (stateful) and store the reference 
            // beyond the constructor
            //
            // USE WITH CAUTION.
            //
            mServiceProvider = serviceProvider;

            // I'm sure there is a better way to get the services collection.
            IServiceCollection serviceCollection = serviceProvider.GetService<IServiceCollection>();

            // See what type of data source we have
            bool registry = serviceProvider.GetService<IConfiguration>().UseRegistrySource();

            // check that we haven't already set the registry flag - the registry flag will be set
            // to false once we move to storing the config in the sqlite database.
            using (IRegistryAccessor registryAccessor = serviceProvider.GetService<IRegistryAccessor>())
            {
                registry = registryAccessor.GetValue("_UseRegistryForPersistedData", registry); ;

                // set the registry key to write our config to so we can use it later.
                if (registry)
                    registryAccessor.SetValue("_DiscoveryServicePersistedDataStore", "Registry");
                else
                    registryAccessor.SetValue("_DiscoveryServicePersistedDataStore", "Database");
            }
            if (registry)
            {
                // This object is the one that determines what data is accessible.
                // We use a transient .. so new registry accessors deal with getNext()
                serviceCollection.TryAddEnumerableTransient<IConfigureDataStore, ConfigDataManagerRegistry>("PrimaryConfigDataManager");
            }
            else
            {
                // The registry store is not used as the primary store here.  It is only
                // added to the database config in order to import the old registry entries.
                serviceCollection.TryAddEnumerableTransient<IConfigureDataStore, ConfigDataManagerSqlite>("PrimaryConfigDataManager");
                // This object is used during commit, so the registry contents can get transferred to the sqlite db.
                serviceCollection.TryAddEnumerableTransient<IConfigureDataStore, ConfigDataManagerRegistry>("LegacyConfigDataManager");
            }
        }

        #endregion // Constructors

        #region Public Methods

        /// <summary>
        ///     Add elements to the primary persistent data store.
        /// </summary>
        /// <param name="elements">
        ///     Elements to add to persistent store.
        /// </param>
        public void AddConfigData(ConfigureData elements)
        {
            PrimaryConfiguration.AddConfigData(elements);
        }

        /// <summary>
        ///     Remove an element from the primary persistent data store.
        /// </summary>
        /// <param name="persistentId"></param>
        public void DeleteConfigElement(string persistentId)
        {
            PrimaryConfiguration.DeleteConfigElement(persistentId);
        }

        /// <summary>
        ///     Returns the contents of the primary data store.
        /// </summary>
        /// <returns></returns>
        public ConfigureData GetConfigData()
        {
            return PrimaryConfiguration.GetConfigData();
        }

        /// <summary>
        ///     Remove any data in the primary data store that have 
        ///     the IsTemporary flag set to true.
        /// </summary>
        public void RemoveTemporaryDevices()
        {
            PrimaryConfiguration.RemoveTemporaryDevices();
        }

        /// <summary>
        ///     Update existing elements in the primary data store.
        /// </summary>
        /// <param name="elements"></param>
        public void UpdateConfigData(ConfigureData elements)
        {
            PrimaryConfiguration.UpdateConfigData(elements);
        }

        #endregion // Public methods

        #region Private Methods
        private IConfigureDataStore PrimaryConfiguration
        {
            get
            {
                // Using this as the lookup allows us to setup this 
                // abstraction for unit testing in the future.
                return mServiceProvider.GetService<IConfigureDataStore>("PrimaryConfigDataManager");
            }
        }

        private IConfigureDataStore LegacyConfiguration
        {
            get
            {
                // Using this as the lookup allows us to setup this 
                // abstraction for unit testing in the future.
                return mServiceProvider.GetService<IConfigureDataStore>("LegacyConfigDataManager");
            }
        }
        #endregion // Private methods
    }
}
