/*
 * Runs the instrument discovery component in a test host with one loopback agent. It checks that
 * an interface is auto-configured, that discovered devices are verified and reach the
 * repositories, that the start chain loads stored records and runs every stage, and that interface
 * ids and LUs go to the next free value. CreateServer registers the model services and id managers
 * before loading the component. Each test registers the agent under its id as IIoAgent, and the
 * agent's Initialize registers it again under the three strategy interfaces. Discovery results are
 * awaited by polling with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ConnectionExpert.Server.Components.Discovery;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Xunit;

namespace ServerFramework.Tests
{
    public class DiscoveryEngineTests
    {
        /// <summary>An agent with one interface that finds one device and verifies what it is asked to.</summary>
        private sealed class LoopAgent : IoAgentBase, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent
        {
            /// <summary>
            /// Used as the registration key and as AgentName on everything the agent creates;
            /// CanReconstitute claims records by comparing against it.
            /// </summary>
            public override string AgentId => "IoAgentLoop";
            public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryLocal;
            public IServiceCollection Services;

            /// <summary>
            /// Registers only when Services was set, under the agent id, for each of the three
            /// strategy interfaces.
            /// </summary>
            public override void Initialize()
            {
                if (Services != null)
                {
                    Services.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
                    Services.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
                    Services.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
                }
            }
            public string AgentName => AgentId;
            public string VisaIntfaceType => "GPIB";
            public bool EnableExportDefault => true;
            public int AutoConfigurePriority => 0;

            /// <summary>
            /// Returns nothing when the repository already holds elements for this agent, so a
            /// second run adds no duplicate. Otherwise it returns one interface: VISA id LOOP0,
            /// SICL id loop, LU 7.
            /// </summary>
            public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
            {
                if (model.GetElementsForAgent(AgentId).Any())
                {
                    return new ModelInterface[0];
                }
                return new[] { new ModelInterface { AgentName = AgentId, VisaInterfaceId = "LOOP0", SiclInterfaceId = "loop", LogicalUnit = "7" } };
            }

            public IEnumerable<ModelElement> DoDiscovery(ModelElement root, IInstrumentRepository model)
            {
                // The device's VISA name comes from its parent: a root named "LOOP0" gives
                // "LOOP0::5::INSTR". ParentId is set to the root's persistent id.
                return new[] { new ModelDevice { AgentName = AgentId, ParentId = root.PersistentId, VisaName = root.VisaName + "::5::INSTR", ModelNumber = "M1", SerialNumber = "S1" } };
            }

            public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
            {
                // The flag is set on the clone and the clone is returned; the element passed in is
                // not the one marked.
                var copy = element.Clone();
                copy.Verified = true;
                return copy;
            }

            public bool CanReconstitute(InterfaceDataRecord raw) => raw.AgentName == AgentId;
            public bool CanReconstitute(DeviceDataRecord raw) => raw.AgentName == AgentId;

            public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
            {
                var intfc = new ModelInterface();
                // The base helpers read the common name-value properties into the model;
                // CreateInterfaceRepresentation writes them the other way, which lets a stored
                // record be loaded again.
                ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);
                return intfc;
            }

            public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
            {
                var device = new ModelDevice();
                ExtractCommonDevicePropertiesFromNVPairs(raw, device);
                return device;
            }

            public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
            {
                var record = new InterfaceDataRecord(intfc.PersistentId);
                AddCommonInterfacePropertiesAsNVPairs(intfc, record);
                return record;
            }

            public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
            {
                var record = new DeviceDataRecord(device.PersistentId);
                AddCommonDevicePropertiesAsNVPairs(device, record);
                return record;
            }
        }

        /// <summary>A configuration store in memory.</summary>
        private sealed class MemoryStore : IConfigureDataStore
        {
            /// <summary>
            /// Public so a test can seed records before start and inspect afterwards what the
            /// engine wrote.
            /// </summary>
            public readonly ConfigureData Data = new ConfigureData();

            public ConfigureData GetConfigData() => Data;
            public void AddConfigData(ConfigureData elements) => UpdateConfigData(elements);
            public void RemoveTemporaryDevices() { }
            /// <summary>
            /// The id can name either kind of record, so it is removed from both the device map and
            /// the interface map.
            /// </summary>
            public void DeleteConfigElement(string persistentId) { Data.RemoveDevice(persistentId); Data.RemoveInterface(persistentId); }

            public void UpdateConfigData(ConfigureData elements)
            {
                // Adds each interface, then each device, under its key, so a record with a key
                // already present is passed to Add again.
                elements.AllInterfaces().ToList().ForEach(r => Data.AddInterface(r.Key, r));
                elements.AllDevices().ToList().ForEach(r => Data.AddDevice(r.Key, r));
            }
        }

        private static TestHost CreateServer()
        {
            var host = new TestHost();
            var services = host.Services;
            services.TryRegisterType<IInstrumentModelService, DefaultInstrumentModelService>();
            services.TryRegisterType<IInstrumentRepository, InstrumentRepository>();
            // Both repository interfaces map to the same InstrumentRepository type.
            services.TryRegisterType<IInstrumentSafeRepository, InstrumentRepository>();
            services.TryRegisterType<IInstrumentStore, DefaultInstrumentStore>();
            services.TryRegisterType<IRawInstrumentRepository, RawInstrumentRepository>();
            services.TryRegisterInstance(new LUManager());
            // Two InterfaceIdManager instances told apart by name, one for VISA interface ids and
            // one for SICL ids.
            services.TryRegisterInstance("VISAInterfaceIds", new InterfaceIdManager());
            services.TryRegisterInstance("SICLInterfaceIds", new InterfaceIdManager());
            // Load runs ConfigureServices, then Configure, after the registrations above are in
            // place.
            host.Load(new InstrumentDiscoveryComponent());
            return host;
        }

        [Fact]
        public void PostedElementPassesTheStagesAndLandsInTheRepository()
        {
            var host = CreateServer();
            var agent = new LoopAgent { Services = host.Services };
            host.Services.TryRegisterInstance<IIoAgent>(agent.AgentId, agent);
            // Called after the IIoAgent registration, so the strategy registrations are added for
            // the same id.
            agent.Initialize();

            var engine = host.Provider.GetDiscoveryEngine().Start();
            // The test expects the interface to be in the repository as soon as this returns,
            // without polling.
            engine.AutoConfigure(agent);
            var repository = host.Provider.GetInstrumentRepository();
            var intfc = repository.FindByVisaName("LOOP0");
            Assert.NotNull(intfc);

            // Discovery results show up later, so the device is polled with WaitFor.
            engine.Discovery(intfc);
            var device = WaitFor(() => repository.FindByVisaName("LOOP0::5::INSTR"));
            Assert.NotNull(device);
            Assert.True(device.Verified);
            // Same checks identity: the device's Parent is the very interface object held by the
            // repository.
            Assert.Same(intfc, device.Parent);
            Assert.NotNull(host.Provider.GetService<IInstrumentSafeRepository>().FindById(device.PersistentId));
            // LU 7 from the auto-configured interface is now reserved.
            Assert.True(host.Provider.GetService<LUManager>().ContainsLu(7));

            var raw = host.Provider.GetService<IRawInstrumentRepository>();
            // Waits for the single raw instrument that has an Action set, expected to be "Added".
            var instrument = WaitFor(() => raw.GetInstruments().SingleOrDefault(i => i.Action != null));
            Assert.Equal("Added", instrument.Action);
            Assert.Equal("LOOP0::5::INSTR", instrument.Addresses.Single().VisaAddress);
            engine.Stop();
        }

        [Fact]
        public void StartChainLoadsStoredElementsAutoConfiguresAndDiscoversEveryStage()
        {
            var host = CreateServer();
            var store = new MemoryStore();
            host.Services.TryRegisterInstance<IConfigureDataStore>(store);
            var agent = new LoopAgent { Services = host.Services };
            host.Services.TryRegisterInstance<IIoAgent>(agent.AgentId, agent);
            // Converted with the agent's own representation, so AgentName matches and the engine
            // can reconstitute it on load.
            var stored = new ModelInterface { AgentName = agent.AgentId, VisaInterfaceId = "LOOP0", SiclInterfaceId = "loop", LogicalUnit = "7" };
            var storedRecord = agent.CreateInterfaceRepresentation(stored);
            store.Data.AddInterface(storedRecord.Key, storedRecord);

            // Start returns the engine, so the stages chain in order: VISA events, IO agents,
            // persisted configuration, auto-configure, then discovery of all stages.
            var engine = host.Provider.GetDiscoveryEngine().Start()
                .InitializeVisaEvents()
                .InitializeIoAgents()
                .LoadPersistedConfiguration()
                .AutoConfigureAllAgents()
                .DiscoveryAll(null);

            var repository = engine.RequestRepository();
            // Only the stored interface exists: it was loaded first, so AutoConfigure found an
            // element for the agent and returned none.
            Assert.Equal(new[] { stored.PersistentId }, repository.GetInterfaces().Select(i => i.PersistentId).ToArray());
            var device = repository.GetDevices().Single();
            Assert.Equal("LOOP0::5::INSTR", device.VisaName);
            Assert.True((bool)engine.Properties[InstrumentDiscoveryEngineExtensions.LocalDiscoveryCompleteProperty]);
            // The discovered device was written back to the store, with its VISA name under
            // VisaAddress.
            Assert.Equal("LOOP0::5::INSTR", store.Data.GetDevice(device.PersistentId).GetString("VisaAddress"));
            engine.Stop();
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 s and returns the first non-null value, or null on
        /// timeout, which the callers' NotNull asserts then fail. The probe runs at least once.
        /// </summary>
        private static T WaitFor<T>(Func<T> probe) where T : class
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            T value;
            while ((value = probe()) == null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            return value;
        }

        [Fact]
        public void InterfaceIdsAndLusMoveToTheNextFreeOne()
        {
            // ReserveInterfaceId returns the requested id when it is free and the next one
            // otherwise: GPIB0 taken gives GPIB1, and once GPIB0 is released it can be reserved
            // again.
            var ids = new InterfaceIdManager();
            Assert.Equal("GPIB0", ids.ReserveInterfaceId("GPIB0"));
            Assert.Equal("GPIB1", ids.ReserveInterfaceId("GPIB0"));
            ids.ReleaseInterfaceId("GPIB0");
            Assert.Equal("GPIB0", ids.ReserveInterfaceId("GPIB0"));
            var lus = new LUManager();
            // ReserveLu takes a string or an int; with 7 already reserved, asking for 7 returns 8.
            Assert.Equal(7, lus.ReserveLu("7"));
            Assert.Equal(8, lus.ReserveLu(7));
        }
    }
}
