/*
 * Sets up the instruments module on the client's service container. Interface and instrument edit
 * view models are registered under agent-name keys, and per-agent menu rules and tooltips go into
 * their services. Helpers answer whether an instrument can be edited or removed and look up
 * instruments by VISA address. Assemblies found in the CustomUiAgents folder are scanned:
 * translator types are registered with the translator service, and the other assemblies' agent
 * types are turned into add, edit and detail views through those translators.
 * UseCustomAgentTranslators therefore has to run before UseCustomAgents, which looks types up in
 * the translator service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation.LocalInstruments;
using ConnectionExpert.DataContracts;
using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;
using Keysight.ConnectionExpert.Public;
using Connectivity.Common;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
	public static class ServiceCollectionExtensions
	{
        /// <summary>
        /// A relative path, so it is resolved against the process's current directory.
        /// </summary>
        private const string CustomAgentDirPath = "CustomUiAgents";

		public static IServiceCollection RegisterInterfaceEditors(this IServiceCollection services)
		{
			// Interface editors are keyed by the plain agent name; instrument editors below use
			// GetInstrumentEditorKey, so one agent can have both.
			services
				.Add<InstrumentEditViewModel, GpibPciEditViewModel>("IoAgentGpibPci")
				.Add<InstrumentEditViewModel, GpibUsbEditViewModel>("IoAgentGpibUsb")
				.Add<InstrumentEditViewModel, GpibNiEditViewModel>("IoAgentGpibNi488")
				.Add<InstrumentEditViewModel, PxiEditViewModel>("IoAgentPxi")
				.Add<InstrumentEditViewModel, LanInterfaceEditViewModel>("IoAgentTcpip")
				.Add<InstrumentEditViewModel, SerialInterfaceEditViewModel>("IoAgentAsrl")
				.Add<InstrumentEditViewModel, UsbEditViewModel>("IoAgentUsb")
				.Add<InstrumentEditViewModel, RemoteSerialEditViewModel>("IoAgentAsrlRemote")
				.Add<InstrumentEditViewModel, RemoteGpibEditViewModel>("IoAgentGpibRemote")
				.Add<InstrumentEditViewModel, RemoteUsbEditViewModel>("IoAgentUsbRemote")
				.Add<InstrumentEditViewModel, VxiFirewireEditViewModel>("IoAgentVxiFirewire")
				.Add<InstrumentEditViewModel, GpibVxiInterfaceEditViewModel>("IoAgentGpibVxi")
				.Add<InstrumentEditViewModel, LocalHislipEditViewModel>("IoAgentHislipServer");

			return services;
		}

		public static IServiceCollection RegisterEmptyInterfaceNotification(this IServiceCollection services)
		{
			// Only the TCPIP and serial interface lists get a notify message service.
			services
				.TryAddEnumerableTransient<IInterfaceListNotifyMessageService, LanInterfaceLIstNotifyMessageService>("IoAgentTcpip")
				.TryAddEnumerableTransient<IInterfaceListNotifyMessageService, AsrlInterfaceListNotifyMessageService>("IoAgentAsrl");

			return services;
		}

		public static IServiceCollection RegisterInstrumentEditors(this IServiceCollection services)
		{
			// Only these five agents get instrument editors, and IsInstrumentEditable checks
			// exactly these keys. GPIB PCI and GPIB USB share one view model type.
			return services
				.Add<InstrumentEditViewModel, GpibInstrumentEditViewModel>("IoAgentGpibPci".GetInstrumentEditorKey())
				.Add<InstrumentEditViewModel, GpibInstrumentEditViewModel>("IoAgentGpibUsb".GetInstrumentEditorKey())
				.Add<InstrumentEditViewModel, LanInstrumentEditViewModel>("IoAgentTcpip".GetInstrumentEditorKey())
				.Add<InstrumentEditViewModel, SerialInstrumentEditViewModel>("IoAgentAsrl".GetInstrumentEditorKey())
				.Add<InstrumentEditViewModel, GpibVxiEditViewModel>("IoAgentGpibVxi".GetInstrumentEditorKey());
		}

		public static bool IsInstrumentEditable(this IServiceProvider provider, string agentName)
		{
			// A null provider, or a null or empty agent name, throws.
			if (provider == null) throw new ArgumentNullException("provider");
			if (string.IsNullOrEmpty(agentName)) throw new ArgumentNullException("agentName");

			// For example, "IoAgentTcpip" is editable because RegisterInstrumentEditors adds its
			// editor key, while "IoAgentUsb" gets only an interface editor there.
			return provider.IsRegistered<InstrumentEditViewModel>(agentName.GetInstrumentEditorKey());
		}

		public static bool IsInstrumentRemovable(this IServiceProvider provider, InstrumentViewModel instrument)
		{
			// Without a menu status service every instrument counts as removable.
			bool isEnabled = true;

			IMenuStatusService menuStatusService = provider.GetService<IMenuStatusService>();
			if (menuStatusService != null)
			{
				isEnabled = menuStatusService.CanRemove(instrument).IsEnabled;
			}

			return isEnabled;
		}

		public static async Task UpdateAliasRepository(this IServiceProvider provider, IEnumerable<RawAddressModel> addresses)
		{
			if (provider == null) throw new ArgumentNullException("provider");

			var apiService = provider.GetService<IApiService>();
			var aliasRepository = provider.GetService<IAliasRepository>();
			var eventAggregator = provider.GetService<IEventAggregator>();

			// The aliases come fresh from the server and replace the repository's whole content.
			var results = await apiService.GetVisaAliasAsync();

			aliasRepository.Clear();
			aliasRepository.Register(results.ToArray());

			// The event carries the addresses passed in, not the aliases just loaded.
			eventAggregator.GetEvent<AddressesChagnedEvent>().Publish(addresses);
		}

		public static InstrumentViewModel FindInstrument(this IServiceProvider provider, string visaAddress)
		{
			// The address comparison is exact and case-sensitive; the first matching instrument in
			// interface order is returned, or null when none matches.
			return provider.GetService<MyInstrumentListViewModel>()
				.Interfaces
				.SelectMany(intfc => intfc.Instruments)
				.Where(instrument => instrument.Addresses.Where(address => address.VisaAddress == visaAddress).FirstOrDefault() != null)
				.FirstOrDefault();
		}

		/// <summary>
		/// Enables Custom Agent Translators for any downloaded Custom UI Agents to use
		/// </summary>
		/// <param name="serviceProvider"></param>
		public static void UseCustomAgentTranslators(this IServiceProvider serviceProvider)
		{
			var translatorService = serviceProvider.GetService<ICustomUiAgentTranslatorService>();
			// Materialized here, which is when the assemblies are scanned and the translators
			// created.
			var translators = LoadUiAgentTranslators().ToArray();
			foreach (ICustomUiAgentTranslator translator in translators)
			{
				translatorService.SetTranslator(translator);
			}
		}

		private static IEnumerable<ICustomUiAgentTranslator> LoadUiAgentTranslators()
		{
			var translators = Enumerable.Empty<ICustomUiAgentTranslator>();

			// Without the folder no translators are loaded, not even those in this module's own
			// assembly.
			if (Directory.Exists(CustomAgentDirPath))
			{
				var assemblies = new List<Assembly>();
				var ceAssembly = typeof(InstrumentsComponent).Assembly;
				// The Select is deferred; each DLL is loaded when AddRange enumerates it.
				var customAssemblies = Directory.GetFiles(CustomAgentDirPath, "*.dll")
						.Select(fileName => Assembly.LoadFrom(fileName));

				assemblies.Add(ceAssembly);
				assemblies.AddRange(customAssemblies);

				// create all the instances based on plugin architecture
				translators = assemblies.SelectMany(assembly => LoadCustomUiAgentTranslators(assembly));
			}

			return translators;
		}

		private static IEnumerable<ICustomUiAgentTranslator> LoadCustomUiAgentTranslators(Assembly assembly)
		{
			List<ICustomUiAgentTranslator> result = new List<ICustomUiAgentTranslator>();
			// Any exception ends the scan of this assembly; translators created before it are
			// still returned.
			try
			{
				foreach (var type in assembly.GetTypes()
					.Where(type => typeof(ICustomUiAgentTranslator).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface))
				{
					// Only types with a public parameterless constructor are created; the others
					// are skipped silently.
					ConstructorInfo cInfo = type.GetConstructor(new Type[0]);
					if (cInfo != null)
					{
						ICustomUiAgentTranslator translator = cInfo.Invoke(null) as ICustomUiAgentTranslator;
						result.Add(translator);
					}
				}
			}
			catch
			{
			}

			return result;
		}

        /// <summary>
        /// Enables Custom UI Agents instrument edit views to be created and shown in Client.
        /// </summary>
        /// <param name="serviceProvider"></param>
        public static void UseCustomAgents(this IServiceProvider serviceProvider)
        {
            if (!Directory.Exists(CustomAgentDirPath))
            {
                return;
            }

            var logger = serviceProvider.GetService<ILoggerFactory>().CreateLogger("InstrumentEdit");
            var translatorSvr = serviceProvider.GetService<ICustomUiAgentTranslatorService>();
            string[] agentDllFilePaths = Directory.GetFiles(CustomAgentDirPath, "*.dll");
            foreach (string dllPath in agentDllFilePaths)
            {
                Type[] assemblyTypes;
                // A DLL containing any translator type is not set up as an agent here; its
                // translators come from UseCustomAgentTranslators instead.
                bool hasNoTranslator = true;
                try
                {
                    assemblyTypes = Assembly.LoadFrom(dllPath).GetTypes();
                    if (assemblyTypes.Where(t => typeof(ICustomUiAgentTranslator).IsAssignableFrom(t)).FirstOrDefault() != null)
                    {
                        hasNoTranslator = false;
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    string text = string.Format("Custom agent load failure for {0}. Error\r\n{1}", dllPath, ex.Message);
                    if (logger != null) logger.LogDebug(text);

                    foreach (var ex2 in ex.LoaderExceptions)
                    {
                        text = string.Format("  {0}", ex2.Message);
                        if (logger != null) logger.LogDebug(text);
                    }

                    continue;
                }
                catch (Exception ex)
                {
                    string text = string.Format("Custom agent load failure for {0}. Error\r\n{1}", dllPath, ex.Message);
                    if (logger != null) logger.LogDebug(text);
                    continue;
                }

                if (hasNoTranslator)
                {
                    InitializeCustomAgents(serviceProvider, translatorSvr, logger, assemblyTypes);
                }
            }
        }

        /// <summary>
        /// The translator service decides which types are agents. A failure on one type is logged,
        /// and the remaining types are still tried.
        /// </summary>
        private static void InitializeCustomAgents(IServiceProvider serviceProvider, ICustomUiAgentTranslatorService translatorSvr, ILogger logger, Type[] allTypes)
        {
            foreach (var type in allTypes)
            {
                try
                {
                    ICustomUiAgentTranslator translator;
                    if (translatorSvr.TryGetTranslator(type, out translator))
                    {
                        // A type with no parameterless constructor makes GetConstructor return
                        // null; the resulting exception is caught below and logged.
                        var instance = type.GetConstructor(new Type[0]).Invoke(null);
                        var viewFactory = translator.TranslateUiViewFactory(instance);
                        if (viewFactory != null)
                        {
                            InitializeCustomView(serviceProvider, translator, viewFactory, logger);
                            // Logged when the view setup has started, which can be before its
                            // asynchronous registration has finished.
                            var text = string.Format("Loading custom view for {0}", viewFactory.AgentId);
                            if (logger != null) logger.LogDebug(text);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string text = string.Format("Custom agent Initialize failure for {0}. Error\r\n{1}", type.Name, ex.Message);
                    if (logger != null) logger.LogDebug(text);
                }
            }
        }

        /// <summary>
        /// The caller does not wait for this async void method: it runs synchronously up to the
        /// first await, then completes later. Exceptions are caught here because none can reach the
        /// caller.
        /// </summary>
        private static async void InitializeCustomView(IServiceProvider serviceProvider, ICustomUiAgentTranslator translator, ICustomUiViewFactory viewFactory, ILogger logger)
        {
            try
            {
            if (viewFactory == null) return;

            var apiSvr = serviceProvider.GetService<IApiService>();
            var manualEntrySvr = new DefaultProvideManualEntryViews();

            string agentId = viewFactory.AgentId;

            // enumerate all manually-addable interfaces registered with connection expert core 
            if (apiSvr != null)
			{
				var devices = await apiSvr.GetManuallyAddableDeviceInformationAsync();
				foreach (DeviceModel device in devices)
				{
					string interfaceType = device.DeviceName;
					string customAgentName = device.AgentName;
					// The agent name is compared ignoring case, and each of this agent's device
					// names is registered as an entry type.
					if (customAgentName.Equals(agentId, StringComparison.InvariantCultureIgnoreCase))
					{
						manualEntrySvr.Register(interfaceType, customAgentName);
					}
				}               
			}

            // Two separate views are created, one for adding and one for editing, each with its
            // own DataContext to translate.
            UserControl addCustomView = viewFactory.CreateAddEditCustomView();
            UserControl editCustomView = viewFactory.CreateAddEditCustomView();

            ICustomUiViewModel addViewModel = translator.TranslateUiViewModel(addCustomView.DataContext);
            ICustomUiViewModel editViewModel = translator.TranslateUiViewModel(editCustomView.DataContext);

            // Both view models must translate; otherwise nothing is registered for this agent.
            if (addViewModel == null || editViewModel == null)
            {
                string text = string.Format("Error: custom UI view for {0} did not implement ICustomUiViewModel", viewFactory.GetType().Name);
                if (logger != null) logger.LogDebug(text);
                return;
            }

            SdiAddEditInstrumentView addCustomSdi = serviceProvider.GetService<SdiAddEditInstrumentView>();
            SdiAddEditInstrumentView editCustomSdi = serviceProvider.GetService<SdiAddEditInstrumentView>();

            // FindName finds the ContentControl that the SdiAddEditInstrumentView constructor
            // registered under this name.
            ContentControl addContent = addCustomSdi.FindName("SdiCustomContent") as ContentControl;
            if (addContent != null)
            {
                addContent.Content = addCustomView;
            }
            // Customize gives the host a new SdiAddEditInstrumentViewModel wrapping the agent's
            // view model.
            addCustomSdi.Customize(serviceProvider, addViewModel, agentId);

            ContentControl editContent = editCustomSdi.FindName("SdiCustomContent") as ContentControl;
            if (editContent != null)
            {
                editContent.Content = editCustomView;
            }
            editCustomSdi.Customize(serviceProvider, editViewModel, agentId);

            manualEntrySvr.RegisterAddView(agentId, addCustomSdi);
            manualEntrySvr.RegisterEditView(agentId, editCustomSdi);

            // The detail view and the manual entry views are both registered under the agent id.
            serviceProvider.GetService<ISdiCustomViewsProvider>()
                .RegisterCustomDetailView(agentId, new SdiCustomDetailsView(viewFactory, translator, agentId))
                .RegisterManualEntryViews(agentId, manualEntrySvr);

            // need new core sdi viewmodel
            var services = serviceProvider.GetService<IServiceCollection>();
            // Keyed by the plain agent id, the same way RegisterInterfaceEditors keys interface
            // editors.
            services.Add<InstrumentEditViewModel, SdiInterfaceViewModel>(agentId);
            }
            catch (Exception ex)
            {
                string text = string.Format("Custom view Initialize failure for {0}. Error\r\n{1}", viewFactory.GetType().Name, ex.Message);
                if (logger != null) logger.LogDebug(text);
            }
        }

        /// <summary>
        /// Assigns custom control function
        /// </summary>
        /// <param name="serviceProvider"></param>
        public static void UseMenuStatusService(this IServiceProvider serviceProvider)
        {
            var menuStatusSvr = serviceProvider.GetService<IMenuStatusService>();

            // Rules are registered per agent name. For example, a serial interface allows adding
            // instruments only while it has none, TCPIP0 cannot be removed, and PXI instruments
            // cannot be removed and the remove item is hidden.
            menuStatusSvr
                // Validation Instrument List > Expanded Interface
                .RegisterAddInstrumentsFunc("IoAgentAsrl", intfc => new MenuItemStatusDescriptor { IsEnabled = intfc.Instruments.Count == 0 })
                // Validation Instrument List > Interface Block; GPIB
                .RegisterEditInterfaceFunc("IoAgentUsb", intfc => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterEditInstrumentFunc("IoAgentUsb", instr => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterAddInstrumentsFunc("IoAgentGpibPci", intfc => new MenuItemStatusDescriptor { IsEnabled = true })
                .RegisterAddInstrumentsFunc("IoAgentGpibUsb", intfc => new MenuItemStatusDescriptor { IsEnabled = true })
                .RegisterAddInstrumentsFunc("IoAgentTcpip", intfc => new MenuItemStatusDescriptor { IsEnabled = true })
                .RegisterRemoveInterfaceFunc("IoAgentTcpip", intfc => new MenuItemStatusDescriptor { IsEnabled = intfc.VisaAddress != "TCPIP0" })
                // PXI should be unmanageable
                .RegisterEditInterfaceFunc("IoAgentPxi", intfc => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterRemoveInterfaceFunc("IoAgentPxi", intfc => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterEditInstrumentFunc("IoAgentPxi", instr => new MenuItemStatusDescriptor { IsEnabled = false, IsVisible = true })
                .RegisterRemoveInstrumentFunc("IoAgentPxi", instr => new MenuItemStatusDescriptor { IsEnabled = false, IsVisible = false })
                .RegisterOpenInteractiveIoFunc("IoAgentPxi", instr => new MenuItemStatusDescriptor { IsEnabled = false, IsVisible = false })
                .RegisterSpfFunc("IoAgentPxi", instr => new MenuItemStatusDescriptor { IsEnabled = true, IsVisible =true })
                // Remote
                .RegisterEditInstrumentFunc("IoAgentGpibRemote", instr => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterEditInstrumentFunc("IoAgentUsbRemote", instr => new MenuItemStatusDescriptor { IsEnabled = false })
                .RegisterEditInstrumentFunc("IoAgentAsrlRemote", instr => new MenuItemStatusDescriptor { IsEnabled = false });
        }

		public static void UseMessageResponder(this IServiceProvider provider)
		{
			// The responder is resolved and initialized on each call.
			var responder = provider.GetService<NotificationMessageResponder>();
			responder.Initialize();
		}

		public static void UseTooltipService(this IServiceProvider provider)
		{
			var tooltipSvr = provider.GetService<ITooltipService>();

			// Every TCPIP interface gets the same resource text; the interface argument is not
			// used.
			Func<InterfaceViewModel, string> tcpTooltipProvider = intfc => SR.GetString("LabelMessageSubnetFound");

			tooltipSvr.Register("IoAgentTcpip", tcpTooltipProvider);
		}
	}
}
