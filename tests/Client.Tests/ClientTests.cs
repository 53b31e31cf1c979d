/*
 * Tests client components from their outside. They cover the instrument editor's accept rule and
 * free LU list, the soft front panel and context menu items, chassis address loading from an empty
 * snapshot, instrument status from its addresses, the chassis trigger refresh, instrument
 * notifications arriving during a publish, and PXI module metadata. Most tests build a
 * ServiceCollection, add their own fakes such as RecordingCopyService, and then hand it to
 * InstrumentsModule, which AddDevicesTests also uses. InstrumentsModule builds the provider,
 * points the static ServiceLocator at it, registers the modules' string resources and only then
 * initializes the command provider. Other tests construct view models directly with hand-made
 * fakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Components.Chassis;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using Xunit;

namespace Client.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Subclass that exposes the editor's protected GenerateAvailableLuList so its result can
        /// be checked directly.
        /// </summary>
        private sealed class GpibEditor : InstrumentEditViewModel
        {
            public GpibEditor(IServiceProvider serviceProvider) : base(serviceProvider)
            {
            }

            /// <summary>
            /// The bounds 0 and 5 give the candidates 0 to 4, as the test's expectation shows: with
            /// used {1, 2, 3} and current 2, the free values 0 and 4 are kept along with the
            /// current 2, giving {0, 2, 4}.
            /// </summary>
            public int[] FreeLus(int[] used, int current) => GenerateAvailableLuList(0, 5, used, current).ToArray();
        }

        /// <summary>
        /// A provider holding only logging, which is enough for the editor's constructor in these
        /// tests.
        /// </summary>
        private static IServiceProvider Services()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void EditorAcceptsAnEditOnlyWhenChangedAndOffersFreeLus()
        {
            var edit = new GpibEditor(Services());
            edit.Initialize(new DeviceModel { DeviceName = "GPIB0::5::INSTR", AgentName = "IoAgentGpibPci" });
            // IsDirty is cleared after Initialize, so the CanAccept checks that follow depend only
            // on the later changes.
            edit.IsDirty = false;
            // The device name here is a VISA address, and the test expects this to be treated as
            // an edit that cannot be accepted until something changes.
            Assert.True(edit.IsEdit);
            Assert.False(edit.CanAccept());
            // Changing the logical unit is the change that makes the edit acceptable.
            edit.LogicalUnit = 7;
            Assert.True(edit.CanAccept());

            var add = new GpibEditor(Services());
            add.Initialize(new DeviceModel { DeviceName = "GPIB instrument", AgentName = "IoAgentGpibPci" });
            add.IsDirty = false;
            // A device named by its kind rather than by an address is an add, and the test expects
            // an add to be acceptable even when nothing has changed.
            Assert.False(add.IsEdit);
            Assert.True(add.CanAccept());

            // The interface's own LU stays offered although it is in use.
            Assert.Equal(new[] { 0, 2, 4 }, add.FreeLus(new[] { 1, 2, 3 }, 2));
        }

        private sealed class OneSfp : ISfpInfoRepository
        {
            /// <summary>
            /// Every model number gets one panel, and the model number asked for is echoed back, so
            /// any instrument model finds a soft front panel.
            /// </summary>
            public IEnumerable<RawSfpModel> GetSfps(string modelNumber) => new[] { new RawSfpModel { ModelNumber = modelNumber, Path = "panels", ExecutableName = "panel.exe" } };
        }

        /// An instrument whose model has a soft front panel, on an agent without its own SFP rule: the menu shows
        /// "Start soft front panel".
        [Fact]
        public void SoftFrontPanelItemShowsForAModelWithAPanel()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<ISfpInfoRepository>(new OneSfp());
            // The view model is constructed with null, because only BindModel's data is used here.
            var instrument = new InstrumentViewModel(null);
            instrument.BindModel(new RawInstrumentModel { Id = "a", Model = "X1", AgentName = "IoAgentTcpip" }, new[] { new RawAddressModel { VisaAddress = "TCPIP0::a::inst0::INSTR" } });

            // The menu status service is given the provider that holds OneSfp, so the lookup for
            // model X1 returns a panel.
            Assert.True(new DefaultMenuStatusService(services.BuildServiceProvider()).CanOpenSfp(instrument).IsVisible);
        }

        private sealed class RecordingCopyService : ICopyService
        {
            /// <summary>
            /// Stays null until CopyText is called; after that it keeps only the most recent text.
            /// </summary>
            public string Copied { get; private set; }

            public void CopyText(string text) => Copied = text;
        }

        /// The instrument list's context menus, as the client joins them: the chassis and instruments modules' strings in
        /// the resource provider, ConnectionExpert.Client.Components.Instruments's command provider registering the menus' descriptors and commands, the container
        /// making the interfaces and instruments. Each item carries its group's descriptors, and a menu entry runs the
        /// command its descriptor names on the item.
        [Fact]
        public void ContextMenusRunTheNamedCommandsOnTheirItem()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            var copy = new RecordingCopyService();
            services.TryRegisterInstance<ICopyService>(copy);
            // Registered as transient, so every GetService call returns a new view model built by
            // the container.
            services.AddTransient<InterfaceViewModel>().AddTransient<InstrumentViewModel>();
            // The caller's registrations come first, and this call builds the provider from them.
            var provider = InstrumentsModule(services);

            var intfc = provider.GetService<InterfaceViewModel>();
            // Both the order and the wording come from the instruments module's descriptors and
            // strings.
            Assert.Equal(new[] { "Rescan interface", "Edit", "Remove", "Add instrument" }, intfc.MenuCommands.Select(d => d.Text));
            Assert.All(intfc.MenuCommands, d => Assert.NotNull(d.Command));

            var instrument = provider.GetService<InstrumentViewModel>();
            instrument.BindModel(new RawInstrumentModel { Id = "a" }, new[] { new RawAddressModel { VisaAddress = "TCPIP0::a::inst0::INSTR" } });
            var copyAddress = instrument.MenuCommands.Single(d => d.Text == "Copy VISA address");
            // The menu entry's command receives the item itself as its parameter, which is how the
            // command finds the address to copy.
            copyAddress.Command.Execute(instrument);
            Assert.Equal("TCPIP0::a::inst0::INSTR", copy.Copied);
        }

        /// An instrument without addresses: its "Copy VISA address" copies nothing, and with no instrument given the
        /// toolbar's Interactive IO is not offered.
        [Fact]
        public void InstrumentCommandsWithoutAnAddressOrAnInstrument()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            var copy = new RecordingCopyService();
            services.TryRegisterInstance<ICopyService>(copy);
            services.AddTransient<InstrumentViewModel>();
            var provider = InstrumentsModule(services);

            var instrument = provider.GetService<InstrumentViewModel>();
            // An empty address array, so the instrument has no VISA address to copy.
            instrument.BindModel(new RawInstrumentModel { Id = "a" }, new RawAddressModel[0]);
            instrument.MenuCommands.Single(d => d.Text == "Copy VISA address").Command.Execute(instrument);
            // Copied is still null, so no address text reached the copy service.
            Assert.Null(copy.Copied);
            // With a null parameter (no instrument), the Interactive IO command reports that it
            // cannot run.
            Assert.False(provider.GetService<ICommandRepository>().GetCommand("Instrs_IIO").CanExecute(null));
        }

        /// The container with the chassis and instruments modules' strings and ConnectionExpert.Client.Components.Instruments's command provider, its commands registered.
        internal static IServiceProvider InstrumentsModule(ServiceCollection services)
        {
            services.TryAddSingleton<ICommandRepository, DefaultCommandRepository>();
            services.TryAddSingleton<ICommandDescriptorRepository, DefaultCommandDescriptorRepository>();
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            services.TryAddSingleton<IMainContentHost, DefaultMainContentHost>();
            services.TryAddSingleton<IAddInstrumentMapping, DefaultAddInstrumentsMapping>();
            services.TryAddSingleton<IInstrumentsCommandProvider, InstrumentsCommandProvider>();
            var provider = services.BuildServiceProvider();
            // Points the static service locator at this provider, so code that resolves services
            // through ServiceLocator gets the ones registered here.
            ServiceLocator.SetLocatorProvider(() => new DefaultServiceLocator(provider));
            var resources = provider.GetService<IResourceContainer>();
            resources.Register(new ResourceManager("ConnectionExpert.Client.Components.Chassis.Properties.Resources", typeof(ChassisManagerViewModel).Assembly));
            resources.Register(new ResourceManager("ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(InstrumentsComponent).Assembly));
            // Runs last, after the resource managers are in the container. It registers the
            // descriptors and commands that GetDescriptor and GetCommand return in the tests.
            provider.GetService<IInstrumentsCommandProvider>().Initialize();
            return provider;
        }

        /// A server with no devices: its snapshot leaves DeviceChanges out.
        private sealed class EmptyServer : IApiService
        {
            /// <summary>
            /// Each GetMetadata call returns a new empty dictionary, so the snapshot carries no
            /// keys at all.
            /// </summary>
            private sealed class Snapshot : IResponseBody
            {
                public object Raw => GetMetadata();

                public IMetaDictionary GetMetadata() => new MetaDictionary();

                public T GetPropertyValue<T>(string name) => GetMetadata().GetProperty<T>(name);
            }

            public void Call(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                CallAsync(apiName, parameters, successCallback, errorCallback, timeout, additional).Wait();
            }

            public Task CallAsync(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                // Every API name gets this same empty snapshot through the success callback, and
                // the error callback is never used. The returned task is already complete, so
                // Call's Wait does not block.
                successCallback(new Snapshot());
                return Task.CompletedTask;
            }
        }

        private sealed class Addresses : IAddressRepository
        {
            /// <summary>
            /// One entry per Initialize call, holding the number of addresses passed in.
            /// </summary>
            public List<int> Loaded { get; } = new List<int>();

            /// <summary>
            /// Count enumerates whatever sequence the caller builds, so a failure while reading the
            /// snapshot would surface here or in the caller.
            /// </summary>
            public void Initialize(IEnumerable<RawAddressModel> addresses) => Loaded.Add(addresses.Count());

            public IEnumerable<RawAddressModel> GetAddresses() => Enumerable.Empty<RawAddressModel>();

            public bool TryGetAddress(string persistentId, out RawAddressModel address)
            {
                address = null;
                return false;
            }

            /// <summary>
            /// Left as a no-op, so only Initialize calls show up in Loaded.
            /// </summary>
            public void Clear()
            {
            }
        }

        [Fact]
        public void ChassisAddressesLoadFromASnapshotWithoutDevices()
        {
            var server = new EmptyServer();
            var addresses = new Addresses();
            // Both loaders are called on the fake server, and Wait would rethrow any failure of
            // the returned task.
            server.InitializeAddresses(addresses).Wait();
            server.ReloadAddresses(addresses).Wait();
            // Two entries of 0: each loader reached Initialize once, with no addresses, despite
            // the missing DeviceChanges.
            Assert.Equal(new[] { 0, 0 }, addresses.Loaded);
        }

        [Fact]
        public void InstrumentStateFollowsItsAddresses()
        {
            var instrument = new InstrumentViewModel(null);
            // One address is Failed and the other is Warning, and the test expects that mix to
            // give Reserved.
            var offline = new RawAddressModel { VisaAddress = "TCPIP0::a::inst0::INSTR", DisplayState = "Failed" };
            var reserved = new RawAddressModel { VisaAddress = "TCPIP0::a::hislip0::INSTR", DisplayState = "Warning" };
            instrument.BindModel(new RawInstrumentModel { Id = "a", Model = "X1" }, new[] { offline, reserved });
            Assert.Equal(WorkStatus.Reserved, instrument.WorkStatus);

            // The bound address object is changed in place, and UpdateStatus re-reads it. With one
            // Failed and one Verified address, the test expects Online.
            reserved.DisplayState = "Verified";
            instrument.UpdateStatus();
            Assert.Equal(WorkStatus.Online, instrument.WorkStatus);
        }

        /// The chassis trigger panel: once a refresh has loaded, the refresh command tells its button that it can run again.
        [Fact]
        public void ChassisTriggerRefreshIsEnabledAgainAfterTheLoad()
        {
            var resources = new DefaultResourceContainer();
            resources.Register(new ResourceManager("ConnectionExpert.Client.Components.Chassis.Properties.Resources", typeof(ChassisManagerViewModel).Assembly));
            // Built by hand from defaults. EmptyServer answers every call synchronously with an
            // empty snapshot.
            var panel = new ChassisTriggerViewModel(new EmptyServer(), new DefaultBusyIndicateService(), new DefaultResourceProvider(resources),
                new ConfigurationBuilder().Build(), new DefaultNotificationMessageRepository(), new Microsoft.Practices.Prism.PubSubEvents.EventAggregator(), new LoggerFactory());
            panel.RawModel = new RawChassisModel { ChassisNumber = 1 };
            panel.Load();
            var canRefresh = new List<bool>();
            // The handler is attached after Load, so it records only the changes that Execute
            // raises, reading CanExecute at each one.
            panel.RefreshCommand.CanExecuteChanged += (sender, e) => canRefresh.Add(panel.RefreshCommand.CanExecute(null));

            panel.RefreshCommand.Execute(null);

            // The first change reports false while the refresh runs, and the last reports true
            // once it has loaded.
            Assert.False(canRefresh.First());
            Assert.True(canRefresh.Last());
        }

        /// The server's InstrumentsChanges notifications, as the fabric client hands them to its subscribers.
        private sealed class Notifications : ICommunicationClient
        {
            /// <summary>
            /// Holds only the most recently subscribed handler, whatever the topic.
            /// </summary>
            public SubscribeResponseDelegate Handler { get; private set; }

            public bool IsConnected => true;

            public void Initialize() { }
            public Task InitializeAsync() => Task.CompletedTask;
            public void Start() { }
            public Task StartAsync() => Task.CompletedTask;
            public void Stop() { }
            public Task StopAsync() => Task.CompletedTask;
            public void Send(CommunicationRequest request, int timeout) { }
            public Task SendAsync(CommunicationRequest request, int timeout) => Task.CompletedTask;
            public void Subscribe(string topic, SubscribeResponseDelegate handler) => Handler = handler;
            public void Unsubscribe(string topic, SubscribeResponseDelegate handler) { }

            /// <summary>
            /// Calls the stored handler on the caller's thread, under the InstrumentsChanges topic,
            /// with one instrument whose Action is Added. It fails if nothing has subscribed yet.
            /// </summary>
            public void Added(string id) => Handler("InstrumentsChanges", new EditorViewTests.Body(new MetaDictionary {
                { "Instruments", new MetaList { new MetaDictionary { { "Id", id }, { "AgentName", "IoAgentTcpip" }, { "Action", "Added" } } } } }));
        }

        /// An instrument added while the repository publishes the previous batch is published in the next batch.
        [Fact]
        public void InstrumentAddedDuringAPublishIsPublishedNext()
        {
            var client = new Notifications();
            var events = new Microsoft.Practices.Prism.PubSubEvents.EventAggregator();
            var added = new List<string>();
            // The default PublisherThread option makes this handler run on whichever thread
            // publishes the batch.
            events.GetEvent<InstrumentsAddedEvent>().Subscribe(list =>
            {
                // The lock is needed because the batch with "b" may be handled on a pool thread
                // while this one is still running.
                lock (added) added.AddRange(list.Select(i => i.Id));
                if (list.Any(i => i.Id == "a"))
                {
                    // The server's next notification arrives on its own thread while this batch is published.
                    Task.Run(() => client.Added("b"));
                    // Holds the publish of "a" open for 500 ms, so that "b" arrives while it is
                    // still in progress.
                    Thread.Sleep(500);
                }
            }, true);
            // The repository is not kept. The test relies on its constructor subscribing to the
            // client, because Added calls the handler stored by that subscription.
            new DefaultRawInstrumentRepository(client, events, new LoggerFactory());

            client.Added("a");

            // Polls for up to 5 seconds, because "b" is delivered from another thread at an
            // unknown time.
            Assert.True(SpinWait.SpinUntil(() => { lock (added) return added.Contains("b"); }, 5000), "the instrument added during the publish was lost");
        }

        /// A PXI module's metadata as the server sends it: each number of the module's package comes from its own key.
        [Fact]
        public void PxiModuleInfoTakesEachNumberFromItsKey()
        {
            var instrument = new RawInstrumentModel { Id = "a" };
            // Each number is different (chassis 1, bus 20, device 3, slot 4, function 0), so a
            // value read from the wrong key would show up in the comparison.
            instrument.UpdateModuleInfo(new MetaDictionary { { "IsPxi", true }, { "ChassisNumber", 1 }, { "BusNumber", 20 }, { "DeviceNumber", 3 }, { "SlotNumber", 4 }, { "FunctionNumber", 0 } });

            var package = instrument.GetPackage<InstrumentModuleDataPackage>();
            Assert.Equal(new[] { 1, 20, 3, 4, 0 }, new[] { package.ChassisNumber, package.BusNumber, package.DeviceNumber, package.SlotNumber, package.FunctionNumber });
        }
    }
}
