// Added: the component that joins the remote USB agent to the server, as the sibling remote agents' components
// (022 RemoteAsrlServerComponent, 041 RemoteGpibServerComponent) do.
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
