namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// The persist id component
    /// </summary>
    public class PersistentIdComponent : ServerComponent
    {
        /// <summary>
        /// Configures the component.
        /// </summary>
        /// <param name="builder">The extension builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
        }

        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection" />.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IModelElementChangeListener, PersistentIdChangeListener>();
        }
    }
}
