/*
 * Registers the serial io-agent with the server's services under its agent id. Configure adds
 * nothing.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.ASRL
{
    /// <summary>Joins the serial (COM port) agent to the server.</summary>
    public sealed class AsrlServerComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleAsrl>(IoAgentModuleAsrl.GetAgentId());
        }
    }
}
