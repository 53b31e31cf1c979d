/*
 * Wires the IVI driver features into the server. ConfigureServices registers the driver discovery
 * provider, the two named SFP providers, the download controller, the internal agents, the package
 * updater and the API provider. Configure then registers that named API provider with the server's
 * API repository.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public sealed class IviDriverComponent : ServerComponent
    {
        /// <summary>
        /// This name is shared by the transient IApiProvider registration and its lookup in
        /// Configure.
        /// </summary>
        private const string IviDriverApiProvider = @"IviDriverApiProvider";

        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepository = builder.ServiceProvider.GetApiRepository();
            // Resolving by this name finds the provider registered in ConfigureServices.
            var driverApiProvider = builder.ServiceProvider.GetService<IApiProvider>(IviDriverApiProvider);

            driverApiProvider.Register(apiRepository);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IInstalledIviDrivers<RawDriverModel>, InstalledIviDrivers>();
            // InternalAgentIviDrivers resolves these names in its constructor; renaming either
            // side makes that constructor throw.
            services.TryAddEnumerable<IInstalledIviDrivers<RawSfpModel>, InstalledSfpDrivers>(@"originalSfpDefinition");
            services.TryAddEnumerable<IInstalledIviDrivers<RawSfpModel>, InstalledSfpDrivers2>(@"secondSfpDefinition");

            services.TryRegisterType<IDriverDownloadAvailableController, DriverDownloadAvailableController>();
            services.TryAddEnumerable<IInternalAgent, InternalAgentIviDrivers>();
            services.TryAddEnumerable<IInternalAgent, DriverDownloadAvailableController>();
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, InstrumentDriverUpdater>();
            services.TryAddEnumerableTransient<IApiProvider, DriverApiProvider>(IviDriverApiProvider);
        }
    }
}
