/*
 * Plugs the IO monitor into the server. ConfigureServices registers IOMonitorApiProvider as a
 * named IApiProvider, and Configure resolves it by that same name and lets it register its request
 * handler with the API repository.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.IOMonitor
{
    public class IOMonitorComponent : ServerComponent
    {
        private const string IOMonitorApiProviderName = "IOMonitorApiProvider";        

        public override void Configure(IExtensionBuilder builder)
        {
            var repository = builder.ServiceProvider.GetApiRepository();            
            var provider = builder.ServiceProvider.GetService<IApiProvider>(IOMonitorApiProviderName);
            provider.Register(repository);            
        }

        public override void ConfigureServices(IServiceCollection services)
        {      
            services.TryAddEnumerable<IApiProvider, IOMonitorApiProvider>(IOMonitorApiProviderName);
        }        
    }
}
