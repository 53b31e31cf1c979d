/*
 * Registers the discovery engine, its context and every pipeline processor. TryAdd keeps any
 * earlier registration of the same service, so registering an implementation first replaces the
 * default. All are singletons except BufferProcessor, which is transient so that each lookup
 * returns a new buffer.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Discovery
{
	public static class DiscoveryEngineServiceCollectionExtensions
	{
	    public static IServiceCollection UseDiscoveryEngine(this IServiceCollection services)
        {
            // A singleton context means the engine and all processors share one cancellation token
            // source and one set of schedulers.
            services.TryAddSingleton<IInstrumentDiscoveryContext, DefaultInstrumentDiscoveryContext>();
            services.TryAddSingleton<IInstrumentDiscoveryEngine, DefaultInstrumentDiscoveryEngine>();
            services.TryAddSingleton<IDiscoveryProcessor, DoDiscoveryProcessor>();
            services.TryAddSingleton<IVerifyProcessor, DoVerifyProcessor>();
            services.TryAddSingleton<IModelUpdateProcessor, DoModelUpdateProcessor>();
            services.TryAddSingleton<IUpdatePostProcessor, UpdatePostProcessor>();
            services.TryAddSingleton<IRawInstrumentUpdateProcessor, DoRawInstrumentUpdateProcessor>();
            services.TryAddSingleton<CleanUpProcessor>();
            services.TryAddTransient<BufferProcessor>();
            return services;
        }
	}
}
