/*
 * Registers the server's default implementations for crash reporting, instrument models,
 * instrument and alias repositories, notification and communication coordination, so that later
 * startup stages can resolve them by interface.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
	public static class DiscoveryEngineExtensions
	{
		/// <summary>
		///     Adds essential service providers
		/// </summary>
		/// <param name="services">The services.</param>
		/// <returns>The services.</returns>
		public static IServiceCollection UseEssentialServices(this IServiceCollection services)
		{
			services.TryRegisterType<ICrashReporter, ManagedCrashReporter>();
			services.TryRegisterType<IInstrumentModelService, DefaultInstrumentModelService>();
			// One repository class serves both IInstrumentRepository and
			// IInstrumentSafeRepository.
			services.TryRegisterType<IInstrumentRepository, InstrumentRepository>();
			services.TryRegisterType<IInstrumentSafeRepository, InstrumentRepository>();
			services.TryRegisterType<IAliasRepository, DefaultVisaAliasRepository>();
			services.TryRegisterType<IInstrumentStore, DefaultInstrumentStore>();
			services.TryRegisterType<INotificationPublisher, DefaultNotificationPublisher>();
			services.TryRegisterType<ICommunicationCoordinator, DefaultCommunicationCoordinator>();
			services.TryRegisterType<IServerEventNotifier, DefaultServerEventNotifier>();
			// The registry watcher and accessor are the only transient registrations here; every
			// other service goes through TryRegisterType.
			services.TryRegisterTypeTransient<IRegistryWatcher, RegistryWatcher>();
			services.TryRegisterTypeTransient<IRegistryAccessor, RegistryAccessor>();
			services.TryRegisterType<IRawInstrumentRepository, RawInstrumentRepository>();
			services.TryRegisterType<IInstrumentExtensionMapperRepository, DefaultInstrumentExtensionMapperRepository>();
			// The model mapper is added as an enumerable entry, keyed by the ModelElement type
			// name.
			services.TryAddEnumerable<IModelMapper, DefaultModelMapper>(typeof(ModelElement).Name);

			return services;
		}
	}
}
