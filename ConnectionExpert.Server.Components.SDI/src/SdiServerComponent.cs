namespace ConnectionExpert.Server.Components.SDI
{
    using Connectivity.Common;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Core Server Component
    /// </summary>
    public sealed class SdiServerComponent : ServerComponent
    {
        /// <summary>
        /// Configures an exiting extension builder 
        /// </summary>
        /// <param name="builder">The extension builder to configure</param>
        public override void Configure(IExtensionBuilder builder)
        {
            return;
        }

        /// <summary>
        /// Configures the services for the builder's application
        /// </summary>
        /// <param name="services">The services to configure</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddTransient<IoAgentModuleSdi>();
            services.TryAddEnumerable<IIoAgent, IoAgentModuleSdi>();
            services.Add<IInstrumentExtensionConverter, SdiInstrumentExtensionConverter>(
                    "IoAgentSdi", ServiceLifetime.Singleton);

            return;
        }
    }
}
