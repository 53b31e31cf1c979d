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
    /// A server with one serial port (COM1, ASRL1) that keeps what is added in its own registry, and the editors' services
    /// over 046's DefaultApiService, as the client assembles them.
    /// </summary>
    public sealed class SerialPortServerFixture : IDisposable
    {
        public SerialPortServerFixture()
        {
            Server = ServerRunner.Start(registry =>
            {
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion", ("_UseRegistryForPersistedData", 1));
                ServerRunner.SeedKey(registry, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\Serial0", "COM1"));
            });
            Api = new DefaultApiService(new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory()));
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(Api);
            services.TryRegisterInstance<IEventAggregator>(new EventAggregator());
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
                .Any(i => i.Addresses.Any(a => a.VisaAddress == "ASRL1::INSTR")), 30000), "the server lists no ASRL1::INSTR");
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
