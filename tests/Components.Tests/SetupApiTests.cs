/*
 * Tests the server's setup routes through the setup client. Where the client drops error text, the
 * tests call the fixture's server directly instead. Covered are version and directory values from
 * the seeded registry, adding, replacing and removing aliases, interface presence and attribute
 * reads and writes, adding a localhost LAN device, and refusals of incomplete or read-only
 * requests. Changes that only appear after the server applies them are awaited with Eventually,
 * and a changed interface attribute is set back in a finally block because the server is shared.
 */
using System.Linq;
using System.Threading;
using Connectivity.DorbelioSetupComponent;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Components.Tests
{
    // ConnectionExpert.Server.Components.SetupApiServer's routes as Connectivity.DorbelioSetupComponent's DorbelioSetupClient (the installer's and the services' setup client) calls them over the fabric;
    // error answers through a plain fabric call (the client drops error texts).
    [Collection("Server")]
    public class SetupApiTests
    {
        private readonly ServerFixture mServer;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own client.
        /// </summary>
        private readonly DorbelioSetupClient mClient = new DorbelioSetupClient();

        public SetupApiTests(ServerFixture server)
        {
            mServer = server;
        }

        /// <summary>
        /// Checks up to 100 times, 100 ms apart (about 10 s at most), then evaluates once more so
        /// the returned value reflects the final state, even when the loop ended early.
        /// </summary>
        private static bool Eventually(System.Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void VersionsAndPathsComeFromTheNonConfigStore()
        {
            Assert.Equal("21.1.0.0", mClient.Version);
            Assert.Equal("21.1", mClient.LegacyVersion);
            Assert.Equal(2110u, mClient.NumericVersion);
            Assert.Equal("/opt/suite/", mClient.InstallDir);
            Assert.Equal("/opt/suite/data/", mClient.DataDir);
            // Both directories are InstallDir plus a name and a backslash, e.g. "/opt/suite/" plus
            // "bin\\" gives "/opt/suite/bin\\".
            Assert.Equal("/opt/suite/bin\\", mClient.BinDir);
            Assert.Equal("/opt/suite/CustomIoAgents\\", mClient.CustomIoAgentsDir);
            // The discovery service name is fetched by a raw call that names the requested key in
            // its payload.
            Assert.Equal("DiscoveryService", mServer.Server.Call("GetSpecificNonConfigKeyValue_Method",
                new ArgMap { { "GetSpecificNonConfigKey", "GetDiscoveryServiceName" } })["GetSpecificNonConfigKey"]);
        }

        [Fact]
        public void AliasesAreAddedReplacedListedAndRemoved()
        {
            Assert.Equal(DorbelioStatusCode.SUCCESS, mClient.AddOrUpdateAlias("TCPIP0::127.0.0.1::inst0::INSTR", "lan,127.0.0.1;inst0", "setupDmm"));
            Assert.Equal(DorbelioStatusCode.SUCCESS, mClient.AddOrUpdateAlias("TCPIP0::127.0.0.2::inst0::INSTR", "lan,127.0.0.2;inst0", "setupDmm"));
            Assert.Contains("setupDmm", mClient.Aliases);
            var visaAliases = (ArgMap)mServer.Server.Call("Ace-GetVisaAliases")["AliasVisaAliases"];
            Assert.Equal("TCPIP0::127.0.0.2::inst0::INSTR", visaAliases["setupDmm"]);

            Assert.Equal(DorbelioStatusCode.SUCCESS, mClient.RemoveAlias("setupDmm"));
            Assert.DoesNotContain("setupDmm", mClient.Aliases);
        }

        [Fact]
        public void InterfacesAreFoundAndTheirAttributesSetAndRead()
        {
            // The lowercase "tcpip0" is still found as the seeded TCPIP0, while GPIB7 does not
            // exist on this server.
            Assert.True(mClient.IsInterfacePresent("tcpip0"));
            Assert.False(mClient.IsInterfacePresent("GPIB7"));

            Assert.True(mClient.GetAttributeBoolean("TCPIP0", "AutoDiscoverDevices"));
            try
            {
                Assert.Equal(DorbelioStatusCode.SUCCESS, mClient.SetAttributeBoolean("TCPIP0", "AutoDiscoverDevices", false));
                // The written value is read back with Eventually because the change appears only
                // after the server has applied it.
                Assert.True(Eventually(() => !mClient.GetAttributeBoolean("TCPIP0", "AutoDiscoverDevices")));
            }
            finally
            {
                // Set back to true in the finally block so later tests see the default even if the
                // assertions above failed.
                mClient.SetAttributeBoolean("TCPIP0", "AutoDiscoverDevices", true);
            }

            // Auto-start is turned on through the remote IO server's control route, then read back
            // as the AutoStart attribute of the LAN_SERVER interface.
            Assert.True((bool)mServer.Server.Call("RemoteIoServerControl_Method", new ArgMap { { "RemoteIoServer_AutoStart", true } })["RemoteIoServer_AutoStart"]);
            Assert.True(Eventually(() => mClient.GetAttributeBoolean("LAN_SERVER", "AutoStart")));
        }

        [Fact]
        public void ALocalhostLanDeviceJoinsTheSnapshot()
        {
            Assert.Equal(DorbelioStatusCode.SUCCESS, mClient.AddLocalhostLanDevice("hislip", "", "X1", "S1"));
            // When the device never appears, the failure message is the snapshot text, so the test
            // output shows what was listed instead.
            Assert.True(Eventually(() => mClient.GetInstrumentsSnapshot("").Contains("hislip0")), mClient.GetInstrumentsSnapshot(""));
            var snapshot = mClient.GetInstrumentsSnapshot("");
            // The manufacturer argument was empty, yet the snapshot still carries a manufacturer
            // name.
            Assert.Contains("Keysight Technologies", snapshot);
            Assert.Contains("X1", snapshot);
        }

        [Fact]
        public void RequestsWithoutTheirDataAreRefused()
        {
            // An empty alias name here and an empty attribute name below both get the same
            // missing-data answer.
            Assert.Equal("No requested data received.", mServer.CallError("AddOrUpdateAlias_Method",
                new ArgMap { { "AddOrUpdateAlias_VisaAddressKey", "TCPIP0::1.2.3.4::INSTR" }, { "AddOrUpdateAlias_SiclAddressKey", "" }, { "AddOrUpdateAlias_AliasNameKey", "" } }));
            Assert.Equal("No requested data received.", mServer.CallError("GetAttribute_Method",
                new ArgMap { { "GetAttribute_VisaAddressKey", "TCPIP0" }, { "GetAttribute_AttributeNameKey", "" } }));
            Assert.Equal("The attribute is read only", mServer.CallError("SetAttribute_Method",
                new ArgMap { { "SetAttribute_VisaAddressKey", "TCPIP0" }, { "SetAttribute_AttributeNameKey", "ManuallyAddingDevicesAllowed" }, { "SetAttribute_ValueKey", false } }));
            // The client reports that refusal as a failure, though it drops the text.
            Assert.Equal(DorbelioStatusCode.FAIL, mClient.SetAttributeBoolean("TCPIP0", "ManuallyAddingDevicesAllowed", false));
            // An empty payload to the version route fails with the server's exception text
            // prefixed by "Exception occurred:".
            Assert.Equal("Exception occurred: No version information.", mServer.CallError("DorbelioSetupGetDorbelioVersion_Method", new ArgMap()));
        }
    }
}
