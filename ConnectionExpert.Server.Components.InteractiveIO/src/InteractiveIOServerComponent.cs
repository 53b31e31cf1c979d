/*
 * Adds a keyed interactive IO API provider and a singleton proxy manager to the service
 * collection, then resolves that provider by the same key and registers it against the API
 * repository.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public class InteractiveIOServerComponent : ServerComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepository = builder.ServiceProvider.GetApiRepository();
            // This lookup depends on the keyed registration made in ConfigureServices, so both
            // must use the same key.
            builder.ServiceProvider.GetService<IApiProvider>(InteractiveIOApiProvider.InteractiveIOApiProviderKey).Register(apiRepository);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IApiProvider, InteractiveIOApiProvider>(InteractiveIOApiProvider.InteractiveIOApiProviderKey);
            services.TryAddSingleton<IIOProxyManager, IOProxyManager>();
        }
    }
}
