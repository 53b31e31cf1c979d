// The component that joins the remote USB agent to the server.
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteUsb
{
    public sealed class RemoteUsbServerComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleUsbRemote>(IoAgentModuleUsbRemote.GetAgentId());
        }
    }
}
