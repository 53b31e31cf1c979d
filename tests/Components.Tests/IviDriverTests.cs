/*
 * Exercises the server's IVI driver routes. A requested update is published on the DriverUpdates
 * topic with drivers and soft front panels read from the fixture's IVI configuration store and
 * registry. A driver whose module file does not exist is listed with an empty version. Drivers
 * offered for download come from the fixture's loopback driver feed. The update route answers with
 * an empty map and delivers its result only through the subscription, so each update test
 * subscribes before calling it and then waits on an event.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Components.Tests
{
    // ConnectionExpert.Server.Components.IviDriver's routes as the client's instrument pane calls them; drivers come from the seeded IVI store and registry.
    [Collection("Server")]
    public class IviDriverTests
    {
        private readonly ServerFixture mServer;

        public IviDriverTests(ServerFixture server)
        {
            mServer = server;
        }

        [Fact]
        public void AnUpdateRequestPublishesTheInstalledDriversAndSoftFrontPanels()
        {
            ArgMap update = null;
            var received = new ManualResetEvent(false);
            // Subscribing before the request is what keeps the publication from slipping past
            // before a handler exists.
            mServer.Server.Subscribe("DriverUpdates", (topic, data) => { update = data; received.Set(); });

            Assert.Empty(mServer.Server.Call("Ace-RequestIviDriversUpdate"));
            Assert.True(received.WaitOne(30000), "no DriverUpdates published");

            // One entry per model of the module that names models; the module's file version is read.
            var drivers = ((ArgList)update["IviDrivers"]).Cast<ArgMap>().ToList();
            // The store's "DMM100,DMM200" list yields two entries in list order, while the Generic
            // module, whose model list is empty, yields none.
            Assert.Equal(new[] { "DMM100", "DMM200" }, drivers.Select(d => (string)d["ModelNumber"]));
            Assert.All(drivers, d =>
            {
                Assert.Equal("acmedmm", d["ProgId"]);
                Assert.Equal("IVI-COM", d["Type"]);
                Assert.True((bool)d["Is64Bit"]);
                // The store names the test assembly as the 64-bit module, so this is that
                // assembly's file version.
                Assert.Equal("1.0.0.0", d["Version"]);
            });

            // The driver's own panel (one per model of its driver) and the registered application panel.
            var panels = ((ArgList)update["SfpDrivers"]).Cast<ArgMap>().ToList();
            // dmmpanel.exe comes once per driver model from the driver's SFP key, and
            // ScopePanel.exe comes from the application registration; sorting makes the check
            // independent of publication order.
            Assert.Equal(new[] { "dmmpanel.exe", "dmmpanel.exe", "ScopePanel.exe" }, panels.Select(p => (string)p["ExecutableName"]).OrderBy(n => n));
            Assert.Equal(new[] { "DMM100", "DMM200" }, panels.Where(p => (string)p["ExecutableName"] == "dmmpanel.exe").Select(p => (string)p["ModelNumber"]).OrderBy(m => m));
            var scope = panels.Single(p => (string)p["ExecutableName"] == "ScopePanel.exe");
            Assert.Equal("/opt/scope/", scope["Path"]);
            Assert.Equal("Open panel", scope["Label"]);
            // The registry key was seeded as SCOPE1; the file-backed registry lowercases key
            // names, so the model arrives as "scope1".
            Assert.Equal("scope1", scope["ModelNumber"]);
        }

        [Fact]
        public void ADriverWhoseModuleFileIsMissingIsListedWithoutAVersion()
        {
            // Temporarily rewrites the shared store, appending a module for GONE1 whose 64-bit
            // module path points to no file.
            var store = Path.Combine(mServer.IviRoot, "Data", "IviConfigurationStore.xml");
            var saved = File.ReadAllText(store);
            var written = File.GetLastWriteTimeUtc(store);
            try
            {
                File.WriteAllText(store, saved.Replace("</IviConfigStore>", "<IviSoftwareModule><Name>Gone</Name><ProgID>gone</ProgID>" +
                    "<ModulePath64>/opt/gone/gone.dll</ModulePath64><SupportedInstrumentModels>GONE1</SupportedInstrumentModels>" +
                    "<IviPublishedAPI><Name>IviDmm</Name><Type>IVI-C</Type></IviPublishedAPI></IviSoftwareModule></IviConfigStore>"));
                File.SetLastWriteTimeUtc(store, written); // left to the request below, not to the store's watcher

                ArgMap update = null;
                var received = new ManualResetEvent(false);
                // Publications without GONE1, such as those from other tests, are ignored, so only
                // an update built from the rewritten store sets the event.
                mServer.Server.Subscribe("DriverUpdates", (topic, data) =>
                {
                    if (((ArgList)data["IviDrivers"]).Cast<ArgMap>().Any(d => (string)d["ModelNumber"] == "GONE1")) { update = data; received.Set(); }
                });

                Assert.Empty(mServer.Server.Call("Ace-RequestIviDriversUpdate"));
                Assert.True(received.WaitOne(10000), "no DriverUpdates published with the driver");
                var drivers = ((ArgList)update["IviDrivers"]).Cast<ArgMap>().ToList();
                // GONE1 follows the two original models, matching its position at the end of the
                // store.
                Assert.Equal(new[] { "DMM100", "DMM200", "GONE1" }, drivers.Select(d => (string)d["ModelNumber"]));
                Assert.Equal("", drivers[2]["Version"]);
            }
            finally
            {
                // Restoring both content and timestamp, even after a failed assertion, gives the
                // other tests in the collection the original store back.
                File.WriteAllText(store, saved);
                File.SetLastWriteTimeUtc(store, written);
            }
        }

        [Fact]
        public void DriversForDownloadComeFromTheFeed()
        {
            // The server fetches the driver feed from DriverUpdateWebUrl; the feed's
            // "dmm100,DMM300" comes back as DMM100 and DMM300, one entry each, and the first
            // carries the feed driver's id, version and URL.
            var instruments = ((ArgList)mServer.Server.Call("Ace-GetDriversAvailableForDownload")["Instruments"]).Cast<ArgMap>().ToList();
            Assert.Equal(new[] { "DMM100", "DMM300" }, instruments.Select(i => (string)i["InstrumentName"]));
            var driver = (ArgMap)instruments[0]["Driver"];
            Assert.Equal("AcmeDmm", driver["Id"]);
            Assert.Equal("4.2", driver["Version"]);
            Assert.Equal("http://127.0.0.1/acmedmm", driver["Url"]);
        }
    }
}
