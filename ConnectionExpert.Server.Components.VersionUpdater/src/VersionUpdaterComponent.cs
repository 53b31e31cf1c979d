namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System.Linq;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;

    /// <summary>
    /// The <see cref="VersionUpdaterComponent"/> class is an attachable component for customizing version update.
    /// </summary>
    public sealed class VersionUpdaterComponent : ServerComponent
    {
        /// <summary>
        /// The updater API provider.
        /// </summary>
        private const string UpdaterApiProvider = "UpdaterApiProvider";

        /// <summary>
        /// Configures the application loading process using builder to integrate server-side functionality
        /// for the component.
        /// </summary>
        /// <param name="builder">Composes extension elements to form a complete operational server-side
        /// hosting subset. Provides access to service container for the application.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            // Grab all registered internal agents
            IDorbelioVersionUpdateController dorbelioVersionUpdateController;
            var agents = builder.ServiceProvider.GetServices<IInternalAgent>();
            if (agents.Any(x => x is IDorbelioVersionUpdateController))
            {
                dorbelioVersionUpdateController = agents.Where(x => x is IDorbelioVersionUpdateController).Select(x => x as IDorbelioVersionUpdateController).FirstOrDefault();
                if (dorbelioVersionUpdateController != null)
                {
                    builder.Services.TryRegisterInstance(dorbelioVersionUpdateController);
                }
            }
            else
            {
                builder.Services.TryRegisterType<IDorbelioVersionUpdateController, DorbelioVersionUpdateController>();
            }

            IApiRepository apiRepository = builder.ServiceProvider.GetApiRepository();
            builder.ServiceProvider.GetService<IApiProvider>(VersionUpdaterComponent.UpdaterApiProvider).Register(apiRepository);
        }

        /// <summary>
        /// Configures services for this component.
        /// </summary>
        /// <param name="services">List of service definitions for updating.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IInternalAgent, DorbelioVersionUpdateController>();
            services.TryAddEnumerable<IApiProvider, UpdaterApiProvider>(VersionUpdaterComponent.UpdaterApiProvider);
        }
    }
}
