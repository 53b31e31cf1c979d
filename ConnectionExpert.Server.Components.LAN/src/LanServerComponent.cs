using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// Provides interfaces for LAN support.
    /// </summary>
    public sealed class LanServerComponent : ServerComponent
    {
        /// <summary> The identifier of the Api provider for LAN configurations.</summary>
        private const string LanApiProviderName = "LanApiProvider";

        /// <summary>The identifier of the Api provider for ZeroConf.</summary>
        private const string ZEDApiProviderName = "ZEDApiProvider";

        /// <summary>
        /// Registers the LAN API providers
        /// </summary>
        /// <param name="builder">The extension builder to configure features.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            var repository = builder.ServiceProvider.GetApiRepository();
            builder.ServiceProvider.GetService<IApiProvider>(LanApiProviderName).Register(repository);
            builder.ServiceProvider.GetService<IApiProvider>(ZEDApiProviderName).Register(repository);
        }

        /// <summary>
        /// Add IO agent for Lan
        /// </summary>
        /// <param name="services">The fram service collection to configure.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleTcpip>(IoAgentModuleTcpip.GetAgentId());

            services.TryRegisterType<MDnsWatcher>();
            services.TryRegisterType<Vxi11Watcher>();
            services.TryRegisterType<LanConnectionWatcher>();
            services.TryRegisterType<LocalhostHislipServerWatcher>();
            services.TryRegisterType<ILxiInfo, LxiInfo>();

            // instrument extension converter
            services.Add<IInstrumentExtensionConverter, LanInstrumentExntensionConverter>("IoAgentTcpip", ServiceLifetime.Singleton);

            // API
            services.TryAddEnumerable<IApiProvider, LanApiProvider>(LanApiProviderName);
            services.TryAddEnumerable<IApiProvider, ZEDApiProvider>(ZEDApiProviderName);

            // Zero Conf
            services.TryAddEnumerable<IZEDOptions, ZEDOptions>();

            // lan data handler
            services.TryAddEnumerable<ILegacyDataHandler, LanAliasLegacyDataHandler>();

            // auto discovery handler
            services.TryAddEnumerable<IModelElementChangeListener, AutoDiscoveryChangeListener>();

            // key policy
            services.TryAddEnumerableTransient<ICustomInstrumentKeyPolicy, TcpipDeviceInstrumentKeyPolicy>("IoAgentTcpip");
        }
    }
}
