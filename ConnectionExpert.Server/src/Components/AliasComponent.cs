/*
 * Adds the alias feature to the server. ConfigureServices registers the alias API provider under a
 * fixed name, along with an address-change listener and a package updater. Configure later
 * resolves that provider by the same name and registers its request handlers with the API
 * repository.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
	/// <summary>
	///     Alias Component.
	/// </summary>
	public sealed class AliasComponent : ServerComponent
	{
		private const string AliasApiProviderName = "AliasApiProviderName";

		/// <summary>
		///     Configures the specified builder.
		/// </summary>
		/// <param name="builder">Application builder.</param>
		public override void Configure(IExtensionBuilder builder)
		{
			var apiRepository = builder.ServiceProvider.GetApiRepository();
			// This lookup finds AliasApiProvider only through the AliasApiProviderName key used in
			// ConfigureServices.
			var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(AliasApiProviderName);
			apiProvider.Register(apiRepository);
		}

		/// <summary>
		///     Configures the services.
		/// </summary>
		/// <param name="services">The services.</param>
		public override void ConfigureServices(IServiceCollection services)
		{
			services.TryAddEnumerable<IApiProvider, AliasApiProvider>(AliasApiProviderName);
			services.TryAddEnumerable<IModelElementChangeListener, AliasDeviceAddressChangeListener>();
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, AliasPackageUpdater>();
		}
	}
}
