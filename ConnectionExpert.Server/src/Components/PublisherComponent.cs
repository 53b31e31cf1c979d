using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides payload publisher component service.
    /// </summary>
    public sealed class PublisherComponent : ServerComponent
    {
        /// <summary>
        /// Configures the component and the application.
        /// </summary>
        /// <param name="builder">The <see cref="IExtensionBuilder"/> instance to use when configuring the application.</param>
        public override void Configure(IExtensionBuilder builder)
        {
        }

        /// <summary>
        /// Configures component services.
        /// </summary>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IInternalNotificationPublisher, BufferInternalNotification>();
            services.TryRegisterType<IPublicApiNotificationPublisher, BufferPublicApiNotification>();
            services.TryRegisterType<IPublicInterfaceNotificationPublisher, BufferInterfaceNotification>();
            services.TryRegisterType<IPublicInstrumentNotificationPublisher, BufferPublicInstrumentNotification>();
        }
    }
}
