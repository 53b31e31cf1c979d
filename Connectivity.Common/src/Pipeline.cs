/*
 * Application start-up: the builder that extensions configure, the start-up actions that run in
 * ascending priority once the application is built (and shut down in the reverse order), and the
 * extension sources with the policy that decides whether a plug-in may load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Connectivity.Common
{
    public interface IExtensionBuilder
    {
        IServiceProvider ServiceProvider { get; }

        IServiceCollection Services { get; }
    }

    public interface IAppBuilder : IExtensionBuilder
    {
        /// <summary>
        /// This holds free-form values for whoever has the builder; AppBuilder starts it empty.
        /// </summary>
        IDictionary<string, object> Properties { get; }
    }

    public class AppBuilder : IAppBuilder
    {
        public AppBuilder(IServiceCollection services, IServiceProvider serviceProvider)
        {
            Services = services;
            ServiceProvider = serviceProvider;
        }

        public IServiceProvider ServiceProvider { get; }

        public IServiceCollection Services { get; }

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    /// <summary>A part of the application that registers its services, then configures itself.</summary>
    public interface IExtension
    {
        void ConfigureServices(IServiceCollection services);

        /// <summary>
        /// Bootstrapper calls this only after every extension's ConfigureServices has run.
        /// </summary>
        void Configure(IExtensionBuilder builder);
    }

    /// <summary>A source of extension types (an assembly, a folder of plug-ins, ...).</summary>
    public interface IExtensionProvider
    {
        IEnumerable<Type> GetExtensionTypes();
    }

    /// <summary>Decides whether a plug-in may be loaded.</summary>
    public abstract class ExtensionSecurityPolicy
    {
        /// <summary>
        /// The provider is settable so services can be given to the policy after it is made.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        public abstract bool IsValid(params object[] parameters);
    }

    public class PipelineContext
    {
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// The runner makes a new context for every action, so values put here don't carry over to
        /// the next action.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public interface IStartupAction
    {
        string Name { get; }

        int Priority { get; }

        Action<PipelineContext> StartAction { get; }

        Action<PipelineContext> ShutdownAction { get; }
    }

    /// <summary>Runs the registered <see cref="IStartupAction"/>s on a worker thread.</summary>
    public sealed class StartupActionRunner
    {
        private readonly IAppBuilder mBuilder;

        public StartupActionRunner(IAppBuilder builder)
        {
            mBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
        }

        public Task RunStartupActions()
        {
            // OrderBy is stable, so actions of equal priority start in the order the provider
            // returns them. Priorities 10, 0 and 5 start as 0, 5, 10.
            return Run(actions => actions.OrderBy(a => a.Priority), a => a.StartAction);
        }

        public Task RunShutdownActions()
        {
            // Priorities 10, 0 and 5 shut down as 10, 5, 0. OrderByDescending is stable too, so
            // equal priorities keep the provider's order rather than being reversed.
            return Run(actions => actions.OrderByDescending(a => a.Priority), a => a.ShutdownAction);
        }

        private Task Run(Func<IEnumerable<IStartupAction>, IEnumerable<IStartupAction>> order, Func<IStartupAction, Action<PipelineContext>> step)
        {
            // The provider is read when Run is called, but the actions and the logger are resolved
            // only when the task runs.
            var provider = mBuilder.ServiceProvider;
            return Task.Run(() =>
            {
                var logger = provider.GetService<ILoggerFactory>()?.CreateLogger<StartupActionRunner>();
                // ToList fixes the list before the first action runs. The actions run one after
                // another, and an exception faults the returned task and skips the actions after
                // it.
                foreach (var action in order(provider.GetServices<IStartupAction>()).ToList())
                {
                    logger?.LogInformation("Run {0} (priority {1}).", action.Name, action.Priority);
                    // A null start or shutdown action is skipped, so an action may supply only one
                    // of the two.
                    step(action)?.Invoke(new PipelineContext { ServiceProvider = provider });
                }
            });
        }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Both this method and UseShutdownActions return a new runner over the same builder; the
        /// order depends on which Run method is then called.
        /// </summary>
        public static StartupActionRunner UseStartupActions(this IAppBuilder builder)
        {
            return new StartupActionRunner(builder);
        }

        public static StartupActionRunner UseShutdownActions(this IAppBuilder builder)
        {
            return new StartupActionRunner(builder);
        }
    }

    /// <summary>
    /// Builds the application: service container and provider, configuration, logging, services,
    /// exception handling, then every extension's ConfigureServices followed by every Configure.
    /// </summary>
    public abstract class Bootstrapper
    {
        public IAppBuilder Builder { get; private set; }

        protected IServiceCollection Services { get; private set; }

        public void Run()
        {
            Services = CreateServiceContainer();
            // The provider is built before anything is registered, so this relies on it seeing the
            // registrations made in the steps below.
            Builder = new AppBuilder(Services, CreateServiceProvider());
            // The configuration is registered before logging and services, so those steps can
            // resolve it.
            Services.TryRegisterInstance<IConfiguration>(CreateConfiguration());
            ConfigureLogging();
            ConfigureServices(Services);
            ConfigureExceptionHandling();

            var extensionProvider = CreateExtensionProvider();
            // Extensions are built by the container, so their constructors may take services.
            var extensions = (extensionProvider?.GetExtensionTypes() ?? Enumerable.Empty<Type>())
                .Select(type =>
                {
                    // TryAdd keeps an existing registration, so a type that is already registered
                    // is not re-registered here as a singleton.
                    Services.TryAdd(new ServiceDescriptor(type, type, ServiceLifetime.Singleton));
                    // Resolving builds each extension with its constructor dependencies. ToList
                    // builds every extension before any ConfigureServices runs, so their
                    // constructors can't use the services those calls register.
                    return (IExtension)Builder.ServiceProvider.GetService(type);
                })
                .ToList();
            // Every extension registers its services before any extension configures itself, so
            // Configure can use the services of all extensions.
            extensions.ForEach(x => x.ConfigureServices(Services));
            extensions.ForEach(x => x.Configure(Builder));
        }

        protected virtual IServiceCollection CreateServiceContainer()
        {
            return new ServiceCollection();
        }

        protected virtual IServiceProvider CreateServiceProvider()
        {
            return Services.BuildServiceProvider();
        }

        protected virtual IConfiguration CreateConfiguration()
        {
            return new ConfigurationBuilder().Build();
        }

        protected virtual void ConfigureLogging()
        {
            Services.AddLogging();
        }

        protected virtual void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterInstance<IServiceCollection>(services);
            services.TryRegisterInstance<IServiceProvider>(Builder.ServiceProvider);
            services.TryRegisterInstance<IAppBuilder>(Builder);
            // The builder is registered under both of its interfaces, so either one can be
            // injected.
            services.TryRegisterInstance<IExtensionBuilder>(Builder);
        }

        /// <summary>
        /// This does nothing by default; it runs after ConfigureServices, so an override can
        /// resolve the registered services.
        /// </summary>
        protected virtual void ConfigureExceptionHandling()
        {
        }

        protected virtual IExtensionProvider CreateExtensionProvider()
        {
            // A null provider means no extensions are loaded.
            return null;
        }
    }
}
