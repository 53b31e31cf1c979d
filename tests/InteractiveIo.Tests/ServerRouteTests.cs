using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Tests.Shared;
using Xunit;

namespace InteractiveIo.Tests
{
    /// <summary>The stand-in instrument (INSTR sessions point at it), a seeded conflict table, and the server with ConnectionExpert.Client.Components.Communication's client;
    /// windir is the fixture's folder, holding the PXI resource manager's report of no chassis (else the PXI agent waits for it).</summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string KeysightVisa = "{36F6E303-A9CE-11D4-98E5-00108301CB39}";
        public const string OtherVisa = "{0A1B2C3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D}";

        public ServerFixture()
        {
            Instrument = IOProxyTests.StartInstrument(out string port);
            Folder = ProgramRunner.TempDir();
            TableFile = Path.Combine(Folder, "VisaConflictTable.txt");
            File.WriteAllText(TableFile, "S\t0\nP\t" + KeysightVisa + "\n" +
                "V\t4095\t1\t" + KeysightVisa + "\t/usr/lib/libvisa.so\tKeysight VISA\t\n" +
                "V\t1\t1\t" + OtherVisa + "\t/usr/lib/libothervisa.so\tOther VISA\t\n");
            File.WriteAllText(Path.Combine(Folder, "ktPxiCfg.ini"), "[Global]\nChassisCount=0\n");
            Server = ServerRunner.Start(null, new Dictionary<string, string>
            {
                { "VISA_STUB_INSTR_PORT", port }, { "SICL_STUB_LAN_PORT", port }, { "VISACM_TABLE_FILE", TableFile }, { "windir", Folder }
            });
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Client.Initialize();
        }

        public Process Instrument { get; }
        public string Folder { get; }
        public string TableFile { get; }
        public ServerRunner Server { get; }
        public KingfisherCommunicationClient Client { get; }

        /// <summary>Calls a route; the answer's metadata, or an exception with the route's error text.</summary>
        public IMetaDictionary Call(string method, object data = null)
        {
            return RouteCalls.Send(Client, method, data, 60000).GetMetadata();
        }

        public void Dispose()
        {
            Server.Dispose();
            Instrument.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class ServerRouteTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture mServer;

        public ServerRouteTests(ServerFixture server)
        {
            mServer = server;
        }

        /// Open a session to the stand-in instrument's LAN address, *IDN?, status byte, stop, clear, close, through
        /// the IO client of ConnectionExpert.Server.Components.IO's factory (in the server's process under Mono). Stop cancels the IO in flight: with
        /// none, it says so. A malformed address answers VISA's parse error.
        [Fact]
        public void InteractiveSessionReachesTheInstrument()
        {
            var open = mServer.Call("InteractiveIO_OpenDevice", new MetaDictionary { { "DeviceAddress", "TCPIP0::127.0.0.1::inst0::INSTR" }, { "Timeout", 2000 } });
            string identity = open.GetString("Identity");
            Assert.NotEqual(string.Empty, identity);
            Assert.Equal(0, open.GetInt("Result"));

            var request = new MetaDictionary { { "Identity", identity }, { "Command", "*IDN?" } };
            var idn = mServer.Call("InteractiveIO_SendAndRead", request);
            Assert.Equal("Stand-in,SCPI Instrument,0,1.0", idn.GetString("Content"));
            Assert.Equal(identity, idn.GetString("Identity"));
            Assert.Equal("<- 0x00, (0)", mServer.Call("InteractiveIO_ReadStb", request).GetString("Content"));
            Assert.Equal("No io need to be canceled", mServer.Call("InteractiveIO_StopCurrentIO", request).GetString("Error"));
            Assert.Equal(0, mServer.Call("InteractiveIO_DeviceClear", request).GetInt("Result"));
            Assert.Equal(0, mServer.Call("InteractiveIO_CloseDevice", request).GetInt("Result"));

            var bad = mServer.Call("InteractiveIO_OpenDevice", new MetaDictionary { { "DeviceAddress", "TCPIP0::127.0.0.1::bogus::thing" } });
            Assert.Equal("Invalid resource reference specified. Parsing error.", bad.GetString("Error"));
        }

        /// The timeout an open asks for is the session's timeout, as the configuration reports it.
        [Fact]
        public void OpenAppliesTheRequestedTimeout()
        {
            var open = mServer.Call("InteractiveIO_OpenDevice", new MetaDictionary { { "DeviceAddress", "TCPIP0::127.0.0.1::inst0::INSTR" }, { "Timeout", 2000 } });
            Assert.Equal(0, open.GetInt("Result"));
            var request = new MetaDictionary { { "Identity", open.GetString("Identity") } };
            Assert.Equal(2000, mServer.Call("InteractiveIO_GetConfiguration", request).GetInt("Timeout"));
            Assert.Equal(0, mServer.Call("InteractiveIO_CloseDevice", request).GetInt("Result"));
        }

        /// List the conflict settings, add handlers for two interfaces with another preferred VISA, then remove one
        /// interface and disable a VISA; each update is written to the conflict table file and read back.
        [Fact]
        public void ConflictTableIsListedUpdatedAndEntriesRemoved()
        {
            var list = mServer.Call("Ace-GetVisa64BitGeneralSettings");
            Assert.Equal("Keysight VISA", list.GetString("PreferredVisaC"));
            Assert.True(list.GetMetadata("InstalledVisaC").GetBool("Other VISA"));
            Assert.Empty(list.GetMetadata("ConflictIntfRecords").Keys); // no interface is found on this machine

            var handlers = new MetaDictionary { { "Other VISA", 2 }, { "Keysight VISA", 0 } };
            var update = Settings("Other VISA", true,
                "TCPIP0", new MetaDictionary { { "IntfVisaCList", handlers }, { "IntfVisaNetList", handlers } },
                "GPIB0", new MetaDictionary { { "IntfVisaCList", new MetaDictionary { { "Keysight VISA", 2 } } }, { "IntfVisaNetList", new MetaDictionary { { "Keysight VISA", 2 } } } });
            Assert.Equal("Other VISA", mServer.Call("Ace-UpdateVisa64BitGeneralSettings", update).GetString("PreferredVisaC"));
            string table = File.ReadAllText(mServer.TableFile);
            Assert.Contains("P\t" + ServerFixture.OtherVisa + "\n", table);
            Assert.Contains("R\t6\t0\tINSTR\nH\t" + ServerFixture.OtherVisa + "\t2\t\nH\t" + ServerFixture.KeysightVisa + "\t0\t\n", table);
            Assert.Contains("R\t6\t0\tSOCKET\n", table);
            Assert.Contains("R\t1\t0\tINTFC\nH\t" + ServerFixture.KeysightVisa + "\t2\t\n", table);

            var remove = Settings("Keysight VISA", false,
                "GPIB0", new MetaDictionary { { "IntfVisaCList", new MetaDictionary { { "Keysight VISA", 2 } } }, { "IntfVisaNetList", new MetaDictionary { { "Keysight VISA", 2 } } } });
            var after = mServer.Call("Ace-UpdateVisa64BitGeneralSettings", remove);
            Assert.Equal("Keysight VISA", after.GetString("PreferredVisaC"));
            Assert.False(after.GetMetadata("InstalledVisaC").GetBool("Other VISA"));
            table = File.ReadAllText(mServer.TableFile);
            Assert.DoesNotContain("R\t6\t", table);
            Assert.Contains("\t" + ServerFixture.OtherVisa + "\t/usr/lib/libothervisa.so", table);
            Assert.Contains("V\t1\t0\t" + ServerFixture.OtherVisa, table);
            Assert.Contains("R\t1\t0\tINSTR\n", table);
        }

        /// The 32-bit VISA is %windir%\SysWOW64\visa32.dll: missing, then a file of another company (this test assembly's).
        [Fact]
        public void ThirtyTwoBitVisaStatusIsReadFromTheSystemFolder()
        {
            Assert.Equal("Missing", mServer.Call("Ace-GetDorbelio32BitVisaStatus").GetString("DorbelioVisa32BitStatus"));
            Directory.CreateDirectory(Path.Combine(mServer.Folder, "SysWOW64"));
            File.Copy(typeof(ServerRouteTests).Assembly.Location, Path.Combine(mServer.Folder, "SysWOW64", "visa32.dll"));
            Assert.Equal("Secondary", mServer.Call("Ace-GetDorbelio32BitVisaStatus").GetString("DorbelioVisa32BitStatus"));
        }

        private static MetaDictionary Settings(string preferred, bool otherEnabled, params object[] records)
        {
            var conflicts = new MetaDictionary();
            for (int i = 0; i < records.Length; i += 2)
                conflicts.Add((string)records[i], records[i + 1]);
            var installed = new MetaDictionary { { "Keysight VISA", true }, { "Other VISA", otherEnabled } };
            return new MetaDictionary
            {
                { "ConflictIntfRecords", conflicts }, { "InstalledVisaC", installed }, { "InstalledVisaNet", installed },
                { "PreferredVisaC", preferred }, { "PreferredVisaNet", preferred }
            };
        }
    }
}
