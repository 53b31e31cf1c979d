using Connectivity.Common;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// Module operator
    /// </summary>
    public sealed class GpibVxiServerComponent : ServerComponent
    {
        /// <summary>
        /// Configure the application pipeline that the extension will interact with
        /// </summary>
        public override void Configure(IExtensionBuilder builder)
        {
        }

        /// <summary>
        /// Configure  the services that the extension will  use
        /// </summary>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleGpibVxi>(IoAgentModuleGpibVxi.GetAgentId());
            services.TryAddEnumerable<IInstrumentDataPackageUpdater, GpibVxiInstrumentInfoUpdater>();
        }
    }
}
