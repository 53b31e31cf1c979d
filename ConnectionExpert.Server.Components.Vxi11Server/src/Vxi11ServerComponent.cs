/*
 * Registers the VXI-11 server IO agent with the service collection, keyed by the agent id that
 * ModelInterfaceVxi11Server also uses as its AgentName.
 */
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Collections;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Vxi11Server
{
    public sealed class Vxi11ServerComponent : ServerComponent
    {
        #region Methods (Abstract/Virtual Overrides, Public)
        /// <summary>
        /// Left empty because the component contributes nothing to the extension builder.
        /// </summary>
        public override void Configure( IExtensionBuilder builder )
        {   
        }

        public override void ConfigureServices( IServiceCollection services )
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleVxi11Server>( IoAgentModuleVxi11Server.GetAgentId() );
        }
        #endregion
    }
}
