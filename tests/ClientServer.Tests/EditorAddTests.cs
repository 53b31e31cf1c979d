using System;
using System.Linq;
using System.Resources;
using System.Threading;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Dorbelio.GartaLin.InstrumentIO.Tracing;
using Microsoft.Practices.Prism.PubSubEvents;
using Tests.Shared;
using Xunit;

namespace ClientServer.Tests
{
    /// <summary>
    /// A server with one serial port (COM1, ASRL1) and a GPIB card (GPIB0) with a GPIB-VXI command module at primary
    /// address 9, that keeps what is added in its own registry, and the editors' services over Dorbelio.GartaLin.InstrumentIO.Tracing's DefaultApiService
    /// and the server's interfaces, as the client assembles them.
    /// </summary>
    public sealed class SerialPortServerFixture : IDisposable
    {
        public SerialPortServerFixture()
        {
            Server = ServerRunner.Start(registry =>
            {
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion", ("_UseRegistryForPersistedData", 1));
                ServerRunner.SeedKey(registry, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\Serial0", "COM1"));
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion\GpibPciPnpInfo\card0", ("VendorID", 0x15BC), ("ProductID", 0x0350), ("SerialNumber", 4711));
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion\GpibVxiInfo\module0", ("Interface", "GPIB0"), ("PrimaryAddress", 9));
            });
            var client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Api = new DefaultApiService(client);
            var events = new EventAggregator();
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(Api);
            services.TryRegisterInstance<IEventAggregator>(events);
            services.TryRegisterInstance<IInterfaceRepository>(new DefaultInterfaceRepository(client, events));
            services.TryAddSingleton<IBusyIndicateService, DefaultBusyIndicateService>();
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            Services = services.BuildServiceProvider();
            Services.GetService<IResourceContainer>().Register(new ResourceManager("ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(InstrumentsComponent).Assembly));
        }

        public ServerRunner Server { get; }

        public IApiService Api { get; }

        public IServiceProvider Services { get; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class EditorAddTests : IClassFixture<SerialPortServerFixture>
    {
        private readonly SerialPortServerFixture mServer;

        public EditorAddTests(SerialPortServerFixture server)
        {
            mServer = server;
        }

        /// Adding a LAN interface from its editor (LU 32), OK as the dialog runs it: the server stores it (its VISA name and
        /// LU are in use).
        [Fact]
        public void LanInterfaceEditorAddsTheInterface()
        {
            var editor = Load(new LanInterfaceEditViewModel(mServer.Services), "IoAgentTcpip", "LAN interface");
            editor.LogicalUnit = 32;
            editor.Accept(null);

            Assert.True(SpinWait.SpinUntil(() => mServer.Api.GetAllUsedInterfaceIdsAsync().Result.VisaIds.Contains(editor.VisaInterfaceId)
                && mServer.Api.GetUsedLusAsync().Result.Contains(32), 30000), "the server holds no " + editor.VisaInterfaceId + " with LU 32");
        }

        /// Adding a serial instrument from its editor: the editor shows its port's address and settings, and the server
        /// stores the instrument on ASRL1.
        [Fact]
        public void SerialInstrumentEditorAddsTheInstrument()
        {
            var editor = Load(new SerialInstrumentEditViewModel(mServer.Services), "IoAgentAsrl", "Serial instrument");
            Assert.Equal("ASRL1::INSTR", editor.GeneratedVisaAddress);
            Assert.Equal("9600", editor.BaudRate);
            editor.Accept(null);

            Assert.True(SpinWait.SpinUntil(() => mServer.Api.GetInstrumentsAsync(new ConfigurationBuilder().Build()).Result
                .Any(i => i.IsFavorite && i.Addresses.Any(a => a.VisaAddress == "ASRL1::INSTR" && a.FavoriteConnection)), 30000), "the server lists no favorite ASRL1::INSTR");
        }

        /// Adding a GPIB-VXI interface from its editor: the editor reads the add parameters, whose LU is empty (the server
        /// gives it when it adds the interface), and the server stores the interface.
        [Fact]
        public void GpibVxiInterfaceEditorAddsTheInterface()
        {
            var editor = Load(new GpibVxiInterfaceEditViewModel(mServer.Services), "IoAgentGpibVxi", "GPIB-VXI interface");
            Assert.Equal(new[] { "GPIB-VXI0", "GPIB0", "9" }, new[] { editor.VisaInterfaceId, editor.SelectedGpibInterface, editor.SelectedPrimaryAddress?.Value });
            editor.Accept(null);

            Assert.True(SpinWait.SpinUntil(() => mServer.Api.GetAllUsedInterfaceIdsAsync().Result.VisaIds.Contains("GPIB-VXI0"), 30000), "the server holds no GPIB-VXI0");
        }

        /// Adding a GPIB instrument at primary address 7 on GPIB0 from its editor, whose model carries the list of GPIB
        /// interfaces: the server stores GPIB0::7::INSTR.
        [Fact]
        public void GpibInstrumentEditorAddsTheInstrument()
        {
            var editor = Load(new GpibInstrumentEditViewModel(mServer.Services), "IoAgentGpibUsb", "GPIB instrument");
            editor.SelectedPrimaryAddress = editor.AvailablePrimaryAddresses.First(a => a.Value == "7");
            editor.Accept(null);

            Assert.True(SpinWait.SpinUntil(() => mServer.Api.GetInstrumentsAsync(new ConfigurationBuilder().Build()).Result
                .Any(i => i.Addresses.Any(a => a.VisaAddress == "GPIB0::7::INSTR")), 30000), "the server lists no GPIB0::7::INSTR");
        }

        /// Adding a LAN instrument by the address typed on the LAN instrument editor's Enter address page (the editor's
        /// discovered list needs WPF, which is not here), on the first LAN interface the page offers, sent as the editor's
        /// OK sends it: the server stores it on that interface, not a favorite until its favorite setting is "On".
        [Fact]
        public void LanInstrumentAddressIsStoredOnItsInterface()
        {
            var model = mServer.Api.GetManualAddParameters("IoAgentTcpip", "LAN instrument").Result.ToModel<LanInstrumentMetadata>();
            var lanIds = mServer.Api.GetAllUsedInterfaceIdsAsync().Result.VisaIds.Where(id => id.StartsWith("TCPIP"));
            var page = new EnterAddressViewModel(mServer.Services, lanIds, new[] { new LanAddressClusterViewModel(model, string.Empty) });
            page.HostnameOrIpAddress = "127.0.0.1";
            var interfaces = mServer.Services.GetService<IInterfaceRepository>();
            interfaces.Initialize(ApiServiceExtensions.GetInterfacesAsync(mServer.Api).Result);
            foreach (var address in page.GetSelectedAddresses())
            {
                interfaces.UpdateInterface(address.Model, page.SelectionParentInterface);
                mServer.Api.AddOrUpdateManualDevice("IoAgentTcpip", "LAN instrument", address.Model).Wait();
            }

            var stored = page.SelectionParentInterface + "::127.0.0.1::inst0::INSTR";
            var instrument = ServerFixture.WaitFor(() => mServer.Api.GetInstrumentsAsync(new ConfigurationBuilder().Build()), i => i.Addresses.Any(a => a.VisaAddress == stored));
            Assert.True(instrument != null, "the server lists no " + stored);
            Assert.False(instrument.IsFavorite || instrument.Addresses.Any(a => a.FavoriteConnection));
            Assert.True(mServer.Api.ChangeAddressesFavoriteSettingAsync(instrument.Id, instrument.Addresses.Select(a => a.PersistentId), true).Result);
            instrument = mServer.Api.GetInstrumentsAsync(new ConfigurationBuilder().Build()).Result.Single(i => i.Id == instrument.Id);
            Assert.True(instrument.IsFavorite && instrument.Addresses.All(a => a.FavoriteConnection));
        }

        /// The editor handed its device and loaded as its dialog window loads it.
        private static T Load<T>(T editor, string agent, string device) where T : InstrumentEditViewModel
        {
            editor.Initialize(new DeviceModel { AgentName = agent, DeviceName = device });
            editor.LoadedCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => editor.Initialized, 15000), "the editor did not load");
            return editor;
        }
    }
}
