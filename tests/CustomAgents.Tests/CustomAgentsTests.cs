/*
 * Plays out the server's start-up against the plug-in folder next to the test binaries. The model
 * and the interface id manager are registered, the SDI server component adds its own services, and
 * every registered IIoAgent is initialized before a test runs. The tests then reach the sample
 * agent by name and take it through auto-configure, discovery, edit and verify, checking that a
 * user's edit ends in the agent's own configuration. One test drops a file that is not an assembly
 * into the folder and rebuilds the services to show that the sample agent still loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.SDI;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Xunit;

namespace CustomAgents.Tests
{
    /// <summary>
    /// CustomIoAgents/ holds Agilent.CustomIoAgentTranslation's translator, the earlier contract assembly (no agent in it) and SamplePlugin.dll, a
    /// third party's agent written against that earlier contract. The server's part is played as it plays it: the
    /// component registers its services, every IIoAgent is initialized, the model takes what the agent reports.
    /// </summary>
    public class CustomAgentsTests
    {
        /// <summary>
        /// The same repository is registered below and also passed directly to the agent calls, so
        /// the tests and the services see one model.
        /// </summary>
        private readonly InstrumentRepository mModel = new InstrumentRepository();
        private readonly IServiceCollection mServices = new ServiceCollection();
        private readonly IServiceProvider mProvider;

        public CustomAgentsTests()
        {
            mServices.AddLogging();
            mServices.TryRegisterInstance<InterfaceIdManager>("VISAInterfaceIds", new InterfaceIdManager());
            mServices.TryRegisterInstance<IInstrumentRepository>(mModel);
            // The component's registrations must be in the collection before BuildServiceProvider,
            // because the provider is built from what the collection holds at that point.
            new SdiServerComponent().ConfigureServices(mServices);
            mProvider = mServices.BuildServiceProvider();
            // Every agent is initialized, as the server does it, before any test touches one.
            foreach (var agent in mProvider.GetServices<IIoAgent>().ToList())
            {
                agent.Initialize();
            }
        }

        /// <summary>
        /// Resolved by agent name; the as-cast gives null if the named agent is not the SDI module.
        /// </summary>
        private IoAgentModuleSdi SampleAgent => mProvider.GetService<IIoAgent>("SampleAgent") as IoAgentModuleSdi;

        /// <summary>
        /// Adds each element through the model service, so the interface is in the repository
        /// before discovery looks for the meter's parent.
        /// </summary>
        private void Commit(IEnumerable<ModelElement> elements)
        {
            var modelService = new DefaultInstrumentModelService(mProvider);
            foreach (var element in elements)
            {
                modelService.Add(element);
            }
        }

        [Fact]
        public void LegacyAgentIsLoadedThroughTheTranslatorAndItsEditReachesIt()
        {
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomIoAgents", "SamplePlugin.dll")));

            // Only the sample agent is registered: the translator's assembly and the contract assembly are skipped.
            var named = mServices.Where(d => d.ServiceType == typeof(IIoAgent) && d.Name != null).Select(d => d.Name).ToList();
            Assert.Equal(new[] { "SampleAgent" }, named);
            var sdi = SampleAgent;
            // The loaded plug-in is wrapped: the module's custom agent is the translator's wrapper
            // type, not SampleAgent itself.
            Assert.Equal("Agilent.CustomIoAgentTranslation.WrapperAgent", sdi.CustomIoAgent.GetType().FullName);
            // The same module also answers as the manual-add service under the agent's name, and
            // the config service under that name is an HwConfigSdi.
            Assert.Same(sdi, mProvider.GetService<IManuallyAdd>("SampleAgent"));
            Assert.IsType<HwConfigSdi>(mProvider.GetService<IConfigDll>("SampleAgent"));

            // Its interface, then its configured meter, come into the model.
            var interfaces = sdi.AutoConfigure(mModel).ToList();
            Assert.Equal("SampleAgent", Assert.Single(interfaces).AgentName);
            Assert.Equal("Software0", interfaces[0].VisaInterfaceId);
            Commit(interfaces);
            var found = sdi.DoDiscovery(null, mModel).ToList();
            var meter = Assert.Single(found.OfType<ModelDeviceSdi>());
            Assert.Equal("METER1", meter.VisaName);
            Assert.Equal("Sample Instruments", meter.Manufacturer);
            Assert.Equal(interfaces[0].PersistentId, meter.ParentId);
            Commit(found);

            // The names join view name, the word instrument and the device id, for example Sample
            // meter and METER1 give "Sample meter instrument METER1".
            Assert.Equal(new[] { "SdiDevice.Sample meter instrument" }, sdi.GetManuallyAddableDevices(mModel));
            Assert.Equal(new[] { "Sample meter instrument METER1" }, sdi.GetManuallyEditableDevices(mModel));

            // The user's edit: the parameters the agent hands out, changed, built into an element, verified, committed.
            var parameters = sdi.GetEditableParameters("Sample meter instrument METER1", mModel);
            // 5025 is the port that SampleConfig gives METER1 at the start, and changing it to
            // 6000 is the edit that must reach the agent.
            Assert.Equal("5025", parameters.GetString("SDI.Port"));
            parameters["SDI.Port"] = "6000";
            var edited = sdi.ConstructElement("Sample meter instrument METER1", parameters, mModel) as ModelDeviceSdi;
            // The rebuilt element keeps the discovered meter's PersistentId, so it updates that
            // meter instead of adding a second one.
            Assert.Equal(meter.PersistentId, edited.PersistentId);
            Assert.False(sdi.DoVerify(edited, mModel).Failed);
            // Handing the edit to the agent ends in SampleConfig.AddOrUpdateDevice, which replaces
            // METER1 and sets NeedSynchronization, as the next lines check.
            sdi.ElementUpdated(edited);

            var config = sdi.CustomIoAgent.ConfigAccessor;
            Assert.True(config.NeedSynchronization);
            Assert.Equal("6000", Assert.Single(config.GetAvailableDevices()).RawProperties["SDI.Port"]);
        }

        [Fact]
        public void VerifyReportsTheAgentsReasonAndRefusesAForeignDevice()
        {
            var sdi = SampleAgent;
            var bad = new ModelDeviceSdi();
            // Port 0 fails SampleAgent.VerifyDevice, which requires a positive integer, and the
            // agent's reason comes back as FailedReason.
            bad.Customize(sdi.CustomIoAgent.CreateDevice(new Dictionary<string, string> { { "SDI.DeviceId", "METER9" }, { "SDI.Port", "0" } }), "SampleAgent");
            var result = sdi.DoVerify(bad, mModel);
            Assert.True(result.Failed);
            Assert.Equal("Meter METER9 has no valid port.", result.FailedReason);

            // A device the translator did not make is refused with its resource text.
            var foreign = new ModelDeviceSdi();
            foreign.Customize(new ForeignDevice(), "SampleAgent");
            // The expected text differs from the agent's port message, which shows that this
            // refusal comes from the translator and not from SampleAgent.VerifyDevice.
            result = sdi.DoVerify(foreign, mModel);
            Assert.True(result.Failed);
            Assert.Equal("The device was not created by this custom agent.", result.FailedReason);
        }

        [Fact]
        public void AFileThatIsNoAssemblyInTheAgentsFolderLeavesTheOtherAgentsLoaded()
        {
            var bad = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomIoAgents", "NotAnAssembly.dll");
            // The file goes into the shared plug-in folder, so finally deletes it; otherwise every
            // later scan of the folder would meet it too.
            File.WriteAllText(bad, "not an assembly");
            try
            {
                // A fresh collection and provider are built, because the class's provider was
                // built before the bad file existed.
                var services = new ServiceCollection();
                services.AddLogging();
                services.TryRegisterInstance<InterfaceIdManager>("VISAInterfaceIds", new InterfaceIdManager());
                services.TryRegisterInstance<IInstrumentRepository>(new InstrumentRepository());
                new SdiServerComponent().ConfigureServices(services);
                var provider = services.BuildServiceProvider();
                foreach (var agent in provider.GetServices<IIoAgent>().ToList())
                {
                    agent.Initialize();
                }

                // Passes only if loading carried on past the unreadable file.
                Assert.IsType<IoAgentModuleSdi>(provider.GetService<IIoAgent>("SampleAgent"));
            }
            finally
            {
                File.Delete(bad);
            }
        }

        /// <summary>A device of another agent.</summary>
        private class ForeignDevice : Keysight.ConnectionExpert.Public.ICustomDevice
        {
            /// <summary>
            /// Fixed values: this device only needs to implement the interface without being made
            /// by the translator.
            /// </summary>
            public string DeviceId => "OTHER1";
            public string ViewName => "Other";
            public string Manufacturer => string.Empty;
            public string ModelNumber => string.Empty;
            public string FirmwareRevision => string.Empty;
            public string SoftFrontPanelPath => string.Empty;
            public string SoftFrontPanelArguments => string.Empty;
            public Dictionary<string, string> RawProperties { get; set; } = new Dictionary<string, string>();
            public Keysight.ConnectionExpert.Public.ICustomDevice MakeCopy() => this;
            public bool IsEquivalent(Keysight.ConnectionExpert.Public.ICustomDevice device) => false;
            public bool ISameState(Keysight.ConnectionExpert.Public.ICustomDevice device) => false;
        }
    }
}
