using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.InstrumentInfoComponent
{
    public sealed class InternalAgentInstrumentComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IInternalAgent, InternalAgentInstrumentInfo>();

            // This loads the instrument info db and parses it to provide Id/Caps mappings to the
            //  mitigation capability processor we incorporate into the enhanced DCD device
            services.TryRegisterType<IMitigationAdapter, InternalAgentMitigationAdapter>();
        }
    }
}
