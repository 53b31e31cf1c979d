using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using System;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    ///     This is the composite nonconfig data store. It will configure which
    ///     nonconfig store is used based on the configuration source.
    /// </summary>
    public sealed class CompositeNonConfigureDataStore : INonconfigDataStore
    {
        #region Private Data

        private readonly IServiceProvider mServiceProvider;

        #endregion // Private Data

        #region Constructors

        public CompositeNonConfigureDataStore(IServiceProvider serviceProvider)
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

            // see if we should use the registry or db
            bool registry = serviceProvider.GetService<IConfiguration>().UseRegistrySource();

            // check that we haven't already set the registry flag - the registry flag will be set
            // to false once we move to storing the nonconfig in the sqlite database.
            using (IRegistryAccessor registryAccessor = serviceProvider.GetService<IRegistryAccessor>())
            {
                registry = registryAccessor.GetValue("_UseRegistryForPersistedData", registry);
            }

            if (registry)
            {
                // We use a transient .. so new registry accessors deal with getNext()
                serviceCollection.TryAddEnumerableTransient<INonconfigDataStore, NonconfigDataManagerRegistry>("NonConfigDataManagerName");
            }
            else
            {
                serviceCollection.TryAddEnumerableTransient<INonconfigDataStore, NonconfigDataManagerSqlite>("NonConfigDataManagerName");
            }
        }

        #endregion // Constructors

        #region Public Methods

        /// <summary>
        /// Return the nonconfig data.
        /// </summary>
        /// <returns></returns>
        public NonconfigData GetNonconfigData()
        {
            return mServiceProvider.GetService<INonconfigDataStore>("NonConfigDataManagerName").GetNonconfigData();
        }
        
        /// <summary>
        /// Save the nonconfig data.
        /// </summary>
        /// <param name="elements">The nonconfig data.</param>
        public void SaveNonconfigData(NonconfigData elements)
        {
            mServiceProvider.GetService<INonconfigDataStore>("NonConfigDataManagerName").SaveNonconfigData(elements);
        }

        #endregion // Public methods
    }
}
