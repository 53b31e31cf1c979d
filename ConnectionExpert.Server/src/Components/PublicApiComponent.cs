namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// The main purpose of this component is to register the public api.
    /// </summary>
    public sealed class PublicApiComponent : ServerComponent
    {
        /// <summary>
        /// Api provider name.
        /// </summary>
        private const string PublicApiProvider = "PublicApiProvider";

        /// <summary>
        /// Configures the server component.
        /// </summary>
        /// <param name="builder">The extension builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            IApiRepository apiRepository = builder.ServiceProvider.GetApiRepository();

            var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(PublicApiComponent.PublicApiProvider);
            
            apiProvider.Register(apiRepository);
        }

        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection" />.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IApiProvider, PublicApiProvider>(PublicApiComponent.PublicApiProvider);
        }
    }
}
