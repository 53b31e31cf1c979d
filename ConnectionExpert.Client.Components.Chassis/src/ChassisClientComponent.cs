/*
 * Registers the chassis feature's services as singletons, then, when configured, loads its text
 * resources, initializes its command provider and server notification handler, and merges its
 * theme into the application. Configure resolves services that ConfigureServices registers, so
 * those registrations must exist before Configure runs.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    using System;
    using System.Windows;

    using ConnectionExpert.Client.Chassis;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.Presentation;

    using Connectivity.Common;

    public sealed class ChassisClientComponent : ClientComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
            base.Configure(builder);

            builder.ServiceProvider.GetService<IResourceContainer>().Register(Properties.Resources.ResourceManager);
            // Resolving these singletons here creates them at startup rather than on first use.
            builder.ServiceProvider.GetService<IChassisCommandsProvider>().Initialize();
            builder.ServiceProvider.GetService<ServerNotificationHandler>().Initialize();
            // Without a running WPF application there is no application-level dictionary to merge
            // into, so the theme is skipped.
            if (Application.Current != null)
            {
                new Uri("pack://application:,,,/ConnectionExpert.Client.Components.Chassis;component/Themes/Generic.xaml", UriKind.RelativeOrAbsolute)
                    .ToResourceDictionary()
                    .MergeToAppLevel();    
            }
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // TryAdd leaves any existing registration for the same service type in place, so an
            // earlier registration wins over these defaults.
            services.TryAddSingleton<IChassisManager, ChassisManagerViewModel>();
            services.TryAddSingleton<ServerNotificationHandler>();
            services.TryAddSingleton<ChassisDetailViewModel>();
            services.TryAddSingleton<IChassisTriggerManager, ChassisTriggerViewModel>();
            services.TryAddSingleton<ChassisRenumberViewModel>();
            services.TryAddSingleton<IChassisCommandsProvider, ChassisCommandsProvider>();
            services.TryAddSingleton<ISfpInfoRepository, DefaultSfpInfoRepository>();
        }
    }
}
