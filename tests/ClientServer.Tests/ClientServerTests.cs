using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Dorbelio.GartaLin.InstrumentIO.Tracing;
using Microsoft.Practices.Prism.PubSubEvents;
using Tests.Shared;
using Xunit;

namespace ClientServer.Tests
{
    /// <summary>
    /// The server process (its own registry; its persisted data in the SQLite store), ConnectionExpert.Client.Components.Communication's fabric client on this
    /// process's node, and Dorbelio.GartaLin.InstrumentIO.Tracing's DefaultApiService over it as the client's IApiService.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string LanAgent = "IoAgentTcpip";

        public ServerFixture()
        {
            Server = ServerRunner.Start(registry => ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries"));
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Api = new DefaultApiService(Client);
        }

        public ServerRunner Server { get; }

        public KingfisherCommunicationClient Client { get; }

        public IApiService Api { get; }

        /// <summary>Adds a LAN socket instrument on loopback through the client's manual-add calls; returns its VISA address.</summary>
        public string AddLanInstrument(int port)
        {
            var parameters = Api.GetManualAddParameters(LanAgent, "LAN instrument").Result;
            parameters["TcpipIpAddressString"] = "127.0.0.1";
            parameters["TcpipProtocol"] = "LxiSocket";
            parameters["TcpipPort"] = port.ToString();
            Api.AddOrUpdateManualDevice(LanAgent, "LAN instrument", parameters).Wait();
            return "TCPIP0::127.0.0.1::" + port + "::SOCKET";
        }

        /// <summary>Deletes an added instrument through the client's call (the data folder is the machine's).</summary>
        public void Delete(RawInstrumentModel instrument)
        {
            foreach (var address in instrument?.Addresses ?? new List<RawAddressModel>())
                Api.DeleteConnection(address.PersistentId).Wait();
        }

        /// <summary>Asks until the list holds what is looked for, or the time is up.</summary>
        public static T WaitFor<T>(Func<Task<IEnumerable<T>>> list, Func<T, bool> match, int timeoutMilliseconds = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var found = list().Result.FirstOrDefault(match);
                if (found != null || DateTime.UtcNow > deadline)
                    return found;
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class ClientServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture mServer;

        public ClientServerTests(ServerFixture server)
        {
            mServer = server;
        }

        /// Dorbelio.GartaLin.InstrumentIO.Tracing's IO-trace client lists the server's instruments (ACE-DoGetInstruments) with their addresses.
        [Fact]
        public void TraceClientListsTheServersInstruments()
        {
            var visa = mServer.AddLanInstrument(new Random().Next(40000, 45000));
            var client = new DefaultApiServiceClient();

            var listed = ServerFixture.WaitFor(client.GetInstruments, i => i.Addresses.Any(a => a.VisaAddress == visa));
            mServer.Delete(listed);
            Assert.NotNull(listed);
            Assert.Equal(ServerFixture.LanAgent, listed.AgentName);
        }

        /// Dorbelio.GartaLin.InstrumentIO.Tracing's IO-trace client lists IO Monitor's view (IOM-GetInstruments): the LAN interface with its VISA and SICL address.
        [Fact]
        public void TraceClientListsIoMonitorsInstruments()
        {
            var instruments = new DefaultApiServiceClient().IOM_GetInstruments().Result.ToList();

            var lan = instruments.Single(i => i.ModelName == "Interface-TCPIP0");
            Assert.True(lan.IsInterface);
            Assert.Equal("TCPIP0::INTFC", lan.Addresses.Single().VisaAddress);
            Assert.Equal("lan", lan.Addresses.Single().SiclAddress);
        }

        /// Dorbelio.GartaLin.InstrumentIO.Tracing's IO-trace client lists the server's interfaces (Ace-GetUsedInterfaceThumbs), the LAN interface among them.
        [Fact]
        public void TraceClientListsTheServersInterfaces()
        {
            var lan = new DefaultApiServiceClient().GetInterfaces().Result.Single(i => i.VisaAddress == "TCPIP0");
            Assert.Equal(ServerFixture.LanAgent, lan.AgentName);
        }

        /// An instrument removed through the client's call is published (InstrumentsChanges) by ConnectionExpert.Client.Components.Instruments's instrument repository as
        /// deleted under the key the client listed it by (agent, id, interface), so the instrument list drops it.
        [Fact]
        public void RemovedInstrumentIsPublishedDeletedUnderItsListedKey()
        {
            var events = new EventAggregator();
            var deleted = new List<InstrumentKey>();
            events.GetEvent<InstrumentsDeletedEvent>().Subscribe(list => { lock (deleted) deleted.AddRange(list.Select(i => i.GetInstrumentKey())); }, true);
            var instruments = new DefaultRawInstrumentRepository(mServer.Client, events, new LoggerFactory());

            var visa = mServer.AddLanInstrument(new Random().Next(50000, 55000));
            var listed = ServerFixture.WaitFor(() => ApiServiceExtensions.GetInstrumentsAsync(mServer.Api, new ConfigurationBuilder().Build()),
                i => i.Addresses.Any(a => a.VisaAddress == visa));
            Assert.NotNull(listed);
            mServer.Delete(listed);

            Assert.True(SpinWait.SpinUntil(() => { lock (deleted) return deleted.Contains(listed.GetInstrumentKey()); }, 10000),
                "no deleted instrument under the listed key");
        }

        /// The instrument list as the client joins it (ConnectionExpert.Client.Components.Instruments's raw instrument repository over ConnectionExpert.Client.Components.Communication's fabric client, the list loaded
        /// from the server): an instrument added after the load is kept in the repository, which the alias manager's Add and
        /// the other views read, and is taken out when it is deleted.
        [Fact]
        public void InstrumentListKeepsTheRepositoryAfterTheLoad()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(mServer.Api);
            services.TryRegisterInstance<ICommunicationClient>(mServer.Client);
            services.TryRegisterInstance<IEventAggregator>(new EventAggregator());
            services.TryRegisterInstance<IConfiguration>(new ConfigurationBuilder().Build());
            services.TryAddSingleton<IRawInstrumentRepository, DefaultRawInstrumentRepository>();
            services.TryAddSingleton<ICommandDescriptorRepository, DefaultCommandDescriptorRepository>();
            services.TryAddSingleton<IAgentDeviceTranslation, DefaultAgentDeviceTranslation>();
            services.TryAddSingleton<MyInstrumentListViewModel>();
            services.AddTransient<InterfaceViewModel>().AddTransient<InstrumentViewModel>().AddTransient<LanInstrumentViewModel>();
            var provider = services.BuildServiceProvider();
            var repository = provider.GetService<IRawInstrumentRepository>();
            provider.GetService<MyInstrumentListViewModel>().LoadAsync().Wait();

            var visa = mServer.AddLanInstrument(new Random().Next(55000, 60000));
            Func<RawInstrumentModel> kept = () => repository.Instruments.Values.FirstOrDefault(i => i.Addresses.Any(a => a.VisaAddress == visa));
            Assert.True(SpinWait.SpinUntil(() => kept() != null, 30000), "the repository holds no instrument added after the load");
            mServer.Delete(kept());
            Assert.True(SpinWait.SpinUntil(() => kept() == null, 30000), "the repository keeps the deleted instrument");
        }

        /// ConnectionExpert.Client.Components.Instruments's repositories and API extensions over Dorbelio.GartaLin.InstrumentIO.Tracing's DefaultApiService: an added instrument reaches the raw instrument
        /// repository (InstrumentsChanges) and is listed; an alias added through the API is listed by the alias repository
        /// once the client updates it (as the alias manager does), and is gone after it is deleted.
        [Fact]
        public void ClientRepositoriesListInstrumentsAndAliases()
        {
            var events = new EventAggregator();
            var loggers = new LoggerFactory();
            var added = new List<RawInstrumentModel>();
            events.GetEvent<InstrumentsAddedEvent>().Subscribe(list => { lock (added) added.AddRange(list); }, true);
            var instruments = new DefaultRawInstrumentRepository(mServer.Client, events, loggers);

            var visa = mServer.AddLanInstrument(new Random().Next(45000, 50000));
            var listed = ServerFixture.WaitFor(() => ApiServiceExtensions.GetInstrumentsAsync(mServer.Api, new ConfigurationBuilder().Build()),
                i => i.Addresses.Any(a => a.VisaAddress == visa));
            try
            {
                Assert.NotNull(listed);
                Assert.True(SpinWait.SpinUntil(() => { lock (added) return added.Any(i => i.Addresses.Any(a => a.VisaAddress == visa)); }, 10000),
                    "the instrument repository published no added instrument");
            }
            finally
            {
                mServer.Delete(listed);
            }

            var services = new ServiceCollection();
            services.TryRegisterInstance<IApiService>(mServer.Api);
            services.TryRegisterInstance<IEventAggregator>(events);
            services.TryRegisterInstance<IAliasRepository>(new DefaultAliasRepository(loggers, mServer.Client, events));
            var provider = services.BuildServiceProvider();
            var aliases = provider.GetService<IAliasRepository>();
            var name = "ceClient" + Guid.NewGuid().ToString("N").Substring(0, 8);

            mServer.Api.AddOrUpdateAliasAsync(name, visa, "lan").Wait();
            provider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>()).Wait();
            RawAliasModel alias;
            Assert.True(aliases.TryGet(name, out alias));
            Assert.Equal(visa, alias.Address);
            Assert.Contains(aliases.GetAliases(visa), a => a.Name == name);

            mServer.Api.DeleteAliasAsync(alias).Wait();
            provider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>()).Wait();
            Assert.False(aliases.TryGet(name, out alias));
        }
    }
}
