/*
 * Registers the instrument provider and updater services under a name, then resolves the provider
 * by that same name and lets it register its APIs with the API repository.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{

    /// <summary>
    /// Container for APIs related to connection drivers.
    /// This class cannot be inherited.
    /// </summary>
	public sealed class InstrumentApiComponent : ServerComponent
    {
        /// <summary>
        /// The provider's type name serves as the registration key, so registration and lookup
        /// share one string.
        /// </summary>
        private const string InstrumentApiProviderName = nameof(InstrumentApiProvider);

        #region ServerComponent overrides

		public override void Configure(IExtensionBuilder builder)
		{
            var repository = builder.ServiceProvider.GetApiRepository();

            // This lookup relies on the provider registered by ConfigureServices under this name.
            var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(InstrumentApiProviderName);

            apiProvider.Register(repository);
		}

		public override void ConfigureServices(Connectivity.Common.IServiceCollection services)
		{
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, InstrumentInfoUpdater>();

           services.TryAddEnumerable<IApiProvider, InstrumentApiProvider>(InstrumentApiProviderName);
        }

        #endregion

    }

}
