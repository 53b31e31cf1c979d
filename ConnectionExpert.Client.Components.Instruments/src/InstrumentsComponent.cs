using ConnectionExpert.Client.Components.Instruments.Properties;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using Connectivity.Common;
using Keysight.CustomUiAgentInterfaces;
using System;
using System.Linq;
using System.Windows;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class InstrumentsComponent : ClientComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
            base.Configure(builder);

            var services = builder.ServiceProvider;

            // Register resources            
            builder.ServiceProvider.GetService<IResourceContainer>().Register(Resources.ResourceManager);

            // Set up instrument commands
            services.GetService<IInstrumentsCommandProvider>().Initialize();

            // Setup the custom UI translators.
            services.UseCustomAgentTranslators();

            // Setup custom UI agents.
            services.UseCustomAgents();

            services.UseMenuStatusService();

            services.UseMessageResponder();

            services.UseTooltipService();

            // Merge the themes, but only if running as a client and not a service.
            if (Application.Current != null)
            {
                new Uri("pack://application:,,,/ConnectionExpert.Client.Components.Instruments;component/Themes/Generic.xaml",
                    UriKind.RelativeOrAbsolute)
                    .ToResourceDictionary()
                    .MergeToAppLevel();
            }
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);

            // this service is simply a placeholder, its default implementation does nothing.
            // but it is present in the code, so that user could optionally 
            // register an implementation of their own, if needed, at this place.
            // Warning: it could be used ONLY in this way, if you could register it earlier,
            // i.e as a part of the same Component or from the code that executes before the current one.
            services.TryAddSingleton<IAddressRepository, DefaultAddressRepository>();

            // this service is simply a placeholder, its default implementation does nothing.
            // but it is present in the code, so that user could optionally 
            // register an implementation of their own, if needed, at this place.
            // Warning: it could be used ONLY in this way, if you could register it earlier,
            // i.e as a part of the same Component or from the code that executes before the current one.
            services.TryAddSingleton<IInterfaceRepository, DefaultInterfaceRepository>();
            
            // Register default driver repository
            services.TryAddSingleton<IDriversRepository, DefaultDriversRepository>();

            services.TryAddSingleton<MyInstrumentListViewModel>();                              

            // Register command service
            services.TryAddSingleton<IInstrumentsCommandProvider, InstrumentsCommandProvider>();

            // Register Raw Instruments repository
            services.TryAddSingleton<IRawInstrumentRepository, DefaultRawInstrumentRepository>();

            // Register interface editors
            services.Add<InterfaceDescriptionViewModel, LanInterfaceDescriptionViewModel>("IoAgentTcpip", ServiceLifetime.Scoped);
            services.TryAddSingleton<ICompactViewSettings, DefaultCompactViewSettings>();

            // Support for the Interface Discovery
            services.TryAddSingleton<IInterfaceDiscoveryInfoRepository, DefaultInterfaceDiscoveryInfoRepository>();

            services.TryAddSingleton<IAgentDeviceTranslation, DefaultAgentDeviceTranslation>();

            services.TryAddSingleton<IAliasRepository, DefaultAliasRepository>();

            // Register Auto Discovery options 
            services.TryAddEnumerable<ISettingForm, AutoDiscoveryOptionsViewModel>("ShowAutoDiscoveryOptions");

            // Register CUI message translator and agent lookup services
            services.TryAddSingleton<ICustomUiAgentTranslatorService, CustomUiAgentTranslatorService>();

            services.TryAddSingleton<ISdiCustomViewsProvider, DefaultSdiCustomViewsProvider>();

            // Dashboard service
            services.TryAddSingleton<IMenuStatusService, DefaultMenuStatusService>();

            // Register service to Add instruments based on interface
            services.TryAddSingleton<IAddInstrumentMapping, DefaultAddInstrumentsMapping>();                       

            services.TryAddSingleton<NotificationMessageResponder>();
            services.TryAddSingleton<ITooltipService, DefaultTooltipService>();

            services.TryAddSingleton<IRemoteInterfaceFinderSubscriber, DefaultRemoteInterfaceFinderSubscriber>();

            services.RegisterEmptyInterfaceNotification();

            // Register instrument and interface editors based on Instrument and interface types 
            services.AddTransient<LanInstrumentEditViewModel>()
                    .AddTransient<LanInterfaceEditViewModel>()
                    .AddTransient<GpibInstrumentEditViewModel>()
                    .AddTransient<SerialInstrumentEditViewModel>()
                    .AddTransient<RemoteGpibEditViewModel>()
                    .AddTransient<RemoteUsbEditViewModel>()
                    .AddTransient<RemoteSerialEditViewModel>()
                    .AddTransient<GpibPciEditViewModel>()
                    .AddTransient<GpibNiEditViewModel>()
                    .AddTransient<GpibUsbEditViewModel>()
                    .AddTransient<VxiFirewireEditViewModel>()
                    .AddTransient<GpibVxiEditViewModel>()
                    .AddTransient<GpibVxiInterfaceEditViewModel>()
                    .AddTransient<InterfacesSearchViewModel>()
                    .AddTransient<Option488ViewModel>()
                    .AddTransient<InterfaceViewModel>()
                    .AddTransient<InstrumentViewModel>()
                    .AddTransient<LanInstrumentViewModel>()
                    .AddTransient<AddressAliasesEditViewModel>()
                    .AddTransient<AliasManagerViewModel>()
                    .AddTransient<SdiAddEditInstrumentViewModel>()
                    .AddTransient<SdiAddEditInstrumentView>()
                    .AddTransient<UtilityNotInstalledViewModel>()
                    .AddTransient<NotificationViewModel>()
                    .RegisterInterfaceEditors()
                    .RegisterInstrumentEditors();
        }
    }
}
