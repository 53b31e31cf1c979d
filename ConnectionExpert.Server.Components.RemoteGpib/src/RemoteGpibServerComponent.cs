/*
 * Adds the remote GPIB IO agent and its instrument-data updater to the service collection;
 * Configure leaves the extension builder unchanged.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    public sealed class RemoteGpibServerComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
            // Do nothing currently.
        }

        public override void ConfigureServices(IServiceCollection services)
        { 
            // The agent is registered under the same id that the model's AgentName and the
            // updater's filter compare against.
            services.TryAddEnumerable<IIoAgent, IoAgentModuleGpibRemote>(IoAgentModuleGpibRemote.GetAgentId());
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, RemoteGpibInstrumentInfoUpdater>();
        }
    }
}
