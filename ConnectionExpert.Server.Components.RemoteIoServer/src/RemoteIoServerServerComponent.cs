/*
 * Registers IoAgentModuleRemoteIoServer as an IIoAgent keyed by its agent id when services are
 * configured; Configure adds nothing to the extension builder.
 */
namespace ConnectionExpert.Server.Components.RemoteIoServer
{
    using Connectivity.Common;

    using ConnectionExpert.Server.Framework;

    public sealed class RemoteIoServerServerComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleRemoteIoServer>(IoAgentModuleRemoteIoServer.GetAgentId());
        }
    }
}
