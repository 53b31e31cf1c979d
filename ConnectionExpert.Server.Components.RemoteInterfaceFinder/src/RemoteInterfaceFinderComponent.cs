using Connectivity.Common;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteInterfaceFinder
{
    /// <summary>
    /// Server component for finding remote interfaces.
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.ServerComponent" />
    public sealed class RemoteInterfaceFinderComponent : ServerComponent
    {
        private const string RemoteInterfaceFinderApiProviderName = "RemoteInterfaceFinderApiProvider";

        /// <summary>
        /// Configures the component.
        /// </summary>
        /// <param name="builder">The extension builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepository = builder.ServiceProvider.GetApiRepository();
            var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(RemoteInterfaceFinderApiProviderName);
            apiProvider.Register(apiRepository);
        }

        /// <summary>
        /// Configures services.
        /// </summary>
        /// <param name="services">The service collection.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IRemoteInterfaceFinder, DefaultRemoteInterfaceFinder>();
            services.TryAddEnumerable<IApiProvider, RemoteInterfaceFinderApiProvider>(RemoteInterfaceFinderApiProviderName);
        }
    }
}
