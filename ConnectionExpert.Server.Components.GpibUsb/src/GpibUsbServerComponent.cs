namespace ConnectionExpert.Server.Components.GPIB
{
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using ConnectionExpert.Server.Framework.IO;
    using Connectivity.Common;

    /// <summary>
    /// The Server Component class that will be loaded into the ConnEx server.
    /// </summary>
    public sealed class GpibUsbServerComponent : ServerComponent
    {
        /// <summary>
        /// Defines dependency resolution mappings for dependency injection.
        /// </summary>
        /// <param name="builder">The extension builder.</param>
        public override void Configure(Connectivity.Common.IExtensionBuilder builder)
        {
            // No configuration required
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleGpibUsb>(IoAgentModuleGpibUsb.GetAgentId());
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, GpibUsbInstrumentInfoUpdater>();
        }
    }
}
