/*
 * Registers the PXI component's services with the server framework, then hooks its API provider
 * into the API repository. ConfigureServices adds chassis helpers, the PXI IoAgent, model mappers,
 * policies and converters. Configure resolves the provider stored under the PxiApiProvider key, so
 * it relies on that registration.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Components.PXI.Chassis;
using ConnectionExpert.Server.Components.PXI.TriggerManager;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI.IoAgent
{
    public sealed class PxiServerComponent : ServerComponent
    {
        /// <summary>
        /// The key is the constant's own name, and both Configure and ConfigureServices must use it
        /// for the lookup to match.
        /// </summary>
        private const string PxiApiProvider = nameof(PxiApiProvider);

        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepo = builder.ServiceProvider.GetApiRepository();
            builder.ServiceProvider.GetService<IApiProvider>(PxiApiProvider).Register(apiRepo);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterTypeTransient<ChassisRenumber>();
            services.TryRegisterTypeTransient<ChassisActiveResourceAndTriggerManagers>();
            services.TryRegisterType<ChassisDelete>();
            services.TryRegisterType<PXITriggerManagerWrapper>();
            services.TryRegisterType<ChassisActiveResourceAndTriggerManagers>();

            services.Add<IInstrumentExtensionConverter, PxiInstrumentExtensionConverter>("IoAgentPxi");
            // The agent is keyed by the ID that IoAgentModulePxi reports about itself.
            services.TryAddEnumerable<IIoAgent, IoAgentModulePxi>(IoAgentModulePxi.GetAgentId());
            services.TryAddEnumerable<IApiProvider, PxiApiProvider>(PxiApiProvider);
            services.TryAddEnumerable<IModelMapper, ChassisModelMapper>(nameof(ModelChassis));
            services.TryAddEnumerable<IModelMapper, ModelDevicePxiMapper>(nameof(ModelDevicePxi));
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, PxiInstrumentPackageUpdater>();

            // Both statically defined policies are added to the same enumerable service.
            services.TryAddEnumerable<IStaticallyDefinedPolicy, DefaultStaticallyDefinedPolicy>();
            services.TryAddEnumerable<IStaticallyDefinedPolicy, PxiStaicallyDefinedPolicy>();

            services.TryAddEnumerableTransient<ICustomInstrumentKeyPolicy, PxieDeviceInstrumentKeyPolicy>("IoAgentPxi");

            // Transient, so each lookup of IngotChassis, such as the one in UpdateChassisInfo,
            // gets a new instance.
            services.TryRegisterTypeTransient<IngotChassis>();
        }
    }
}
