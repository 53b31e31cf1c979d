using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// A component for persisting data to a data store.
    /// </summary>
    public sealed class DataStoreComponent : ServerComponent
    {
        #region Instance Methods

        /// <summary>
        /// Configures the extension builder.
        /// </summary>
        /// <param name="builder">The builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            // The store loads here: the legacy registry data is imported once, the folders and version on every start.
            string result;
            using (var registry = builder.ServiceProvider.GetService<IRegistryAccessor>())
            {
                new PersistedDataManager(registry.GetValue("_UseRegistryForPersistedData", builder.ServiceProvider.GetService<IConfiguration>().UseRegistrySource())).ImportLegacyRegistryToDatabase(out result);
            }
            builder.ServiceProvider.GetService<ILoggerFactory>().CreateLogger<DataStoreComponent>().LogInformation(result);
        }

        /// <summary>
        /// Configures services found in the service collection.
        /// </summary>
        /// <param name="services">The service collection.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerableTransient<IConfigureDataStore, CompositeConfigureDataStore>();
            services.TryAddEnumerableTransient<INonconfigDataStore, CompositeNonConfigureDataStore>();
            services.TryRegisterType<IPersistedDataAccess, SQLitePersistedDataAccess>();
        }

        #endregion
    }
}
