/*
 * Checks the server's instrument-snapshot route, which answers with a timestamp and a list of
 * entries. The seeded LAN interface TCPIP0 must appear with its VISA and SICL addresses, and the
 * remote IO server's interface must be left out. A LAN device added through the setup client must
 * show up with both address forms and be marked as in My Instruments.
 */
using System.Linq;
using System.Threading;
using Connectivity.DorbelioSetupComponent;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Components.Tests
{
    // ConnectionExpert.Server.Components.IOMonitor's route as Dorbelio.GartaLin.InstrumentIO.Tracing's IO-trace client calls it.
    [Collection("Server")]
    public class IoMonitorTests
    {
        /// <summary>
        /// xUnit hands every class in the "Server" collection the same fixture instance, so this
        /// class and the others share one running server.
        /// </summary>
        private readonly ServerFixture mServer;

        public IoMonitorTests(ServerFixture server)
        {
            mServer = server;
        }

        [Fact]
        public void ListsTheInterfacesWithVisaAndSiclAddressesButNotTheServerInterfaces()
        {
            var snapshot = mServer.Server.Call("IOM-GetInstruments");
            var instruments = ((ArgList)snapshot["Instruments"]).Cast<ArgMap>().ToList();
            Assert.True(snapshot.ContainsKey("Timestamp"));

            // Single fails if the interface's entry is missing or listed twice, so this also
            // proves TCPIP0 appears exactly once.
            var lan = instruments.Single(i => (string)i["ModelName"] == "Interface-TCPIP0");
            Assert.True((bool)lan["IsInterface"]);
            Assert.Equal("IoAgentTcpip", lan["AgentName"]);
            var address = (ArgMap)((ArgList)lan["Addresses"]).Single();
            Assert.Equal("TCPIP0::INTFC", address["VisaAddress"]);
            Assert.Equal("lan", address["SiclAddress"]);

            // The remote IO server's interface (LAN_SERVER) is known to the server but is no IO interface.
            Assert.DoesNotContain(instruments, i => ((string)i["ModelName"]).Contains("LAN_SERVER"));
        }

        [Fact]
        public void ListsALanInstrumentWithItsSiclAddress()
        {
            new DorbelioSetupClient().AddLocalhostLanDevice("inst5", "Acme", "IOM1", "7", "1");
            ArgMap[] entries = null;
            // The added device reaches the snapshot only after the server has processed the add.
            // The loop polls up to 100 times, sleeping 100 ms after each miss (about 10 s at
            // most), and stops at the first pass that finds at least one entry named IOM1.
            for (var i = 0; i < 100 && (entries == null || entries.Length == 0); i++, Thread.Sleep(100))
                entries = ((ArgList)mServer.Server.Call("IOM-GetInstruments")["Instruments"]).Cast<ArgMap>().Where(e => (string)e["ModelName"] == "IOM1").ToArray();

            // Fails both when polling ran out with nothing found and when the device was listed
            // more than once.
            var instrument = Assert.Single(entries);
            Assert.False((bool)instrument["IsInterface"]);
            Assert.Equal("IoAgentTcpip", instrument["AgentName"]);
            var address = (ArgMap)((ArgList)instrument["Addresses"]).Single();
            Assert.Equal("TCPIP0::localhost::inst5::INSTR", address["VisaAddress"]);
            Assert.Equal("lan[localhost]:inst5", address["SiclAddress"]);
            Assert.True((bool)address["IsInMyInstruments"]);
        }
    }
}
