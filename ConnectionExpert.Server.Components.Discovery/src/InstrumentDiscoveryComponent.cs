namespace ConnectionExpert.Server.Components.Discovery
{
    using Connectivity.Common;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Definition of the <see cref="InstrumentDiscoveryComponent"/> class.
    /// </summary>
    public class InstrumentDiscoveryComponent : ServerComponent
    {
        /// <summary>
        /// Performs registration of the components on the <see cref="IExtensionBuilder"/>.
        /// </summary>
        /// <param name="builder"> The extension builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            var actionRepo = builder.ServiceProvider.GetService<IDiscoveryStageActionRepository>();
            actionRepo.Register(KnownDiscoveryStages.DiscoveryLocal, () => builder.ServiceProvider.GetDiscoveryEngine().LocalDiscoveryComplete());
            actionRepo.Register(KnownDiscoveryStages.DiscoveryRemote, () => builder.ServiceProvider.GetDiscoveryEngine().RemoteDiscoveryComplete());
        }

        /// <summary>
        /// Performs registration of the components on the <see cref="IServiceCollection"/>.
        /// </summary>
        /// <param name="services">The service collection.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.UseDiscoveryEngine();
            services.TryRegisterType<IDiscoveryStageActionRepository, DefaultDiscoveryStageActionRepository>();
        }
    }
}
