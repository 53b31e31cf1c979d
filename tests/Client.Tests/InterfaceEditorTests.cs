using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Xunit;

namespace Client.Tests
{
    /// The interface editors: the ids and units their dialogs offer, and what they send the server.
    public class InterfaceEditorTests
    {
        /// The server's side of an interface dialog: the interface's edit parameters, and the ids and units the
        /// configured interfaces (this one, a second LAN interface and a GPIB interface) use.
        private static EditorViewTests.DialogServer InterfaceServer(MetaDictionary parameters)
        {
            return new EditorViewTests.DialogServer(new Dictionary<string, MetaDictionary> {
                { KnownConstants.AceGetManualEditParameters_Method, new MetaDictionary { { "DeviceParameters", parameters } } },
                { KnownConstants.AceGetUsedInterfaceIds_Method, new MetaDictionary {
                    { "VisaInterfaceIds", new MetaList { "TCPIP0", "TCPIP1", "GPIB0" } }, { "SiclInterfaceIds", new MetaList { "lan0", "lan1", "gpib0" } } } },
                { KnownConstants.AceGetUsedLus_Method, new MetaDictionary { { "LuAssignments", new MetaList { 30, 31, 7 } } } } });
        }

        private static IServiceProvider Services(IApiService server)
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(server);
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            var provider = services.BuildServiceProvider();
            provider.GetService<IResourceContainer>().Register(new ResourceManager("ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(InstrumentsComponent).Assembly));
            return provider;
        }

        /// Editing the default LAN interface TCPIP0 (lan0, unit 30): the dialog offers its own SICL id and unit but
        /// none that another interface uses, and shows the auto discovery option.
        [Fact]
        public void LanInterfaceEditorOffersOnlyFreeIdsAndUnits()
        {
            var server = InterfaceServer(new MetaDictionary { { "AgentName", "IoAgentTcpip" }, { "RecordType", "Interface" }, { "VisaName", "TCPIP0" },
                { "Name", "lan0" }, { "LU", "30" }, { "VisaAutoConfig", "True" }, { "lanProtocol", "Automatic" } });
            var editor = new LanInterfaceEditViewModel(Services(server));
            editor.Initialize(new DeviceModel { DeviceName = "LAN interface TCPIP0", AgentName = "IoAgentTcpip" });

            editor.LoadedCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => editor.Initialized && editor.AvailableLus.Any(), 10000), "the editor did not load");

            Assert.Contains("lan0", editor.AvailableSiclIds);
            Assert.DoesNotContain("lan1", editor.AvailableSiclIds);
            Assert.Contains(30, editor.AvailableLus);
            Assert.DoesNotContain(31, editor.AvailableLus);
            Assert.DoesNotContain(7, editor.AvailableLus);
            Assert.True(editor.AutoDiscoveryVisible);
        }

        /// Turning off the USB interface's auto-discover option: the interface the editor sends says so.
        [Fact]
        public void UsbEditorSendsTheAutoDiscoverOption()
        {
            var server = InterfaceServer(new MetaDictionary { { "AgentName", "IoAgentUsb" }, { "RecordType", "Interface" }, { "VisaName", "USB0" },
                { "Name", "usb0" }, { "LU", "11" }, { "AutoPollForDevices", "True" } });
            var editor = new UsbEditViewModel(Services(server));

            editor.LoadedCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => editor.Initialized && editor.AvailableLus.Any(), 10000), "the editor did not load");
            Assert.True(editor.AutoDiscover);
            editor.AutoDiscover = false;
            editor.TestInstrumentCommand.Execute(null);

            Assert.True(SpinWait.SpinUntil(() => server.Verified != null, 10000), "nothing was verified");
            Assert.False(server.Verified.GetBool("AutoPollForDevices", true));
        }
    }
}
