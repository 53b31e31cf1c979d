using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using Xunit;

namespace Client.Tests
{
    /// Adding devices from the instrument list: the add devices menu and "Add instrument" on an interface, as the client
    /// joins them (ConnectionExpert.Client.Components.Instruments's command provider, the instrument list loading the server's devices), each ending in the editor's
    /// dialog.
    public class AddDevicesTests
    {
        /// The devices the server adds by hand ([device, agent], as its agents name them) and one it edits; no other route.
        private sealed class Server : IApiService
        {
            public void Call(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                CallAsync(apiName, parameters, successCallback, errorCallback, timeout, additional).Wait();
            }

            public Task CallAsync(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                if (apiName == "Ace-GetManuallyAddableDevices")
                {
                    successCallback(new EditorViewTests.Body(new MetaDictionary { { "ManuallyAddableDevices", new MetaList {
                        new MetaList { "Serial interface", "IoAgentAsrl" }, new MetaList { "Serial instrument", "IoAgentAsrl" },
                        new MetaList { "LAN instrument", "IoAgentTcpip" }, new MetaList { "LAN interface", "IoAgentTcpip" },
                        new MetaList { "Remote GPIB interface", "IoAgentGpibRemote" } } } }));
                }
                else if (apiName == "Ace-GetManuallyEditableDevices")
                {
                    successCallback(new EditorViewTests.Body(new MetaDictionary { { "ManuallyEditableDevices", new MetaList {
                        new MetaList { "Serial interface ASRL1", "IoAgentAsrl" } } } }));
                }
                else if (errorCallback != null)
                {
                    errorCallback(new EditorViewTests.Body(new MetaDictionary()));
                }

                return Task.CompletedTask;
            }
        }

        /// Records the editor each dialog shows.
        private sealed class Dialogs : IDialogVisualizer
        {
            public List<InstrumentEditViewModel> Shown { get; } = new List<InstrumentEditViewModel>();

            public bool? ShowDialog(DialogViewModel model, Action<object> configure = null)
            {
                Shown.Add((InstrumentEditViewModel)model.Content);
                return false;
            }
        }

        private static IServiceProvider Client(Dialogs dialogs)
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(new Server());
            services.TryRegisterInstance<IDialogVisualizer>(dialogs);
            services.TryRegisterInstance<IEventAggregator>(new EventAggregator());
            services.TryRegisterInstance<IConfiguration>(new ConfigurationBuilder().Build());
            services.TryAddSingleton<ICopyService, ConnectionExpert.IoControlAbout.CopyService>();
            services.TryAddSingleton<MyInstrumentListViewModel>();
            services.AddTransient<InterfaceViewModel>().AddTransient<LanInterfaceEditViewModel>().AddTransient<SerialInstrumentEditViewModel>();
            var provider = ClientTests.InstrumentsModule(services);
            provider.GetService<MyInstrumentListViewModel>().LoadAsync().Wait();
            return provider;
        }

        /// The add devices menu of ConnectionExpert.Client.Components.Theme's main window: the Instrs_AddDevices descriptor's children, each shown while the server
        /// adds its device (AgentName + DeviceName) and run with that device (its Tag); the LAN interface child opens the
        /// LAN interface editor on the server's "LAN interface".
        [Fact]
        public void AddDevicesMenuRunsEachOfferedChildWithItsDevice()
        {
            var dialogs = new Dialogs();
            var children = Client(dialogs).GetService<ICommandDescriptorRepository>().GetDescriptor("Instrs_AddDevices").Children;

            Assert.Equal(new[] { "Instrs_AddLanInstr", "Instrs_AddLanIntfc", "Instrs_AddRmtGpibIntfc" }, children.Where(c => c.IsVisible).Select(c => c.CommandName));
            var lanInterface = children.Single(c => c.CommandName == "Instrs_AddLanIntfc");
            lanInterface.Command.Execute(lanInterface.Tag);
            Assert.Equal(new[] { "IoAgentTcpip LAN interface" }, dialogs.Shown.Select(e => e.AgentName + " " + e.DeviceName));

            var window = XElement.Load(Path.Combine(EditorViewTests.RepoRoot(), "ConnectionExpert.Client.Components.Theme", "src", "MainWindow.xaml"));
            var menu = window.Descendants().Single(e => e.Name.LocalName == "Menu");
            Assert.Equal("{pres:CommandDescriptors Instrs_AddDevices}", (string)menu.Attribute("DataContext"));
            Assert.Equal("{Binding Children}", (string)menu.Elements().Single(e => e.Name.LocalName == "MenuItem").Attribute("ItemsSource"));
            var setters = menu.Descendants().Where(e => e.Name.LocalName == "Setter").ToDictionary(s => (string)s.Attribute("Property"), s => (string)s.Attribute("Value"));
            Assert.Equal("{Binding Command}", setters["Command"]);
            Assert.Equal("{Binding Tag}", setters["CommandParameter"]);
            Assert.StartsWith("{Binding IsVisible,", setters["Visibility"]);
            Assert.Equal("{Binding Tag.DeviceName}", setters["Header"]);
        }

        /// "Add instrument" on the serial interface ASRL1 opens the serial instrument editor on the serial agent's instrument
        /// device, not on the interface the server also lists.
        [Fact]
        public void AddInstrumentOnAnInterfaceHandsTheEditorItsAgentsInstrumentDevice()
        {
            var dialogs = new Dialogs();
            var provider = Client(dialogs);
            var asrl1 = provider.GetService<InterfaceViewModel>().BindModel(new RawInterfaceModel { AgentName = "IoAgentAsrl", VisaAddress = "ASRL1" });

            provider.GetService<ICommandRepository>().GetCommand("Instrs_InterfaceAddInstrument").Execute(asrl1);

            var editor = Assert.IsType<SerialInstrumentEditViewModel>(dialogs.Shown.Single());
            Assert.Equal("Serial instrument", editor.DeviceName);
        }

    }
}
