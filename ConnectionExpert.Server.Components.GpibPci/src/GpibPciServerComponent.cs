/*
 * Registers the GPIB PCI I/O agent and its instrument data updater with the server's services; it
 * adds no extension configuration.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibPci
{
    public sealed class GpibPciServerComponent : ServerComponent
    {
        #region Overrides of ServerComponent

        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            // TryAddEnumerable registers the agent under its agent id, and the same id is used
            // elsewhere to resolve agent-specific services.
            ServiceCollectionExtensions.TryAddEnumerable<IIoAgent, IoAgentModuleGpibPci>(services, IoAgentModuleGpibPci.GetAgentId());
            ServiceCollectionExtensions.TryAddEnumerable<IInstrumentDataPackageUpdater, GpibPciInstrumentInfoUpdater>(services);
        }

        #endregion
    }
}
