/*
 * Plugs the VXI FireWire support into the server. ConfigureServices registers the locate business
 * service, the API provider under the name VxiFirewireApiProvider, the IO agent under its agent id
 * and the interface change listener. Configure later resolves that API provider by the same name
 * and registers its request handlers in the API repository.
 */
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    /// <summary>
    /// Our Server Requests API service extension
    /// </summary>
    public sealed class VxiFirewireServerComponent : ServerComponent
    {
        private const string VxiFirewireApiProvider = nameof(VxiFirewireApiProvider);

        /// <summary>
        ///  Register our service
        /// </summary>
        /// <param name="builder">An instance of IExtensionBuilder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            var repository = builder.ServiceProvider.GetApiRepository();
            var apis = builder.ServiceProvider.GetService<IApiProvider>(VxiFirewireApiProvider);
            apis.Register(repository);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IVxiFirewireBusiness, VxiFirewireBusiness>();

            services.TryAddEnumerable<IApiProvider, VxiFirewireAPIs>(VxiFirewireApiProvider);

            services.TryAddEnumerable<IIoAgent, IoAgentModuleVxiFirewire>(IoAgentModuleVxiFirewire.GetAgentId());

            services.TryAddEnumerable<IModelElementChangeListener, VXIInterfaceSiclAddressChangeListener>();
        }
    }
}
