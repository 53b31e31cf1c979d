/*
 * Calls the native-layer wrappers directly. It covers IPAddressEX parsing and name lookup, and the
 * VISA conflict table kept in the file named by VISACM_TABLE_FILE. It also covers SICL sessions to
 * a loopback TCP listener whose port is passed in SICL_STUB_LAN_PORT, and the IO service's global
 * events. The environment variables are set in this same process before the native calls, so those
 * calls use the file and port chosen here.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ConnectionExpert.Native;
using Xunit;

namespace ConnectionExpert.Native.Tests
{
    public class NativeLayerTests
    {
        // mDNSRecord / MDnsWatcher: only legal address text is taken as an address; a host name stays
        // unresolved until IpAddress is read, which looks it up.
        [Fact]
        public void IPAddressEX_ParsesAddressesAndResolvesNamesOnLookup()
        {
            Assert.True(IPAddressEX.IsLegalIPAddress("192.168.1.20"));
            Assert.True(IPAddressEX.IsLegalIPAddress("fe80::1"));
            // A bare number such as "17" is not taken as an address.
            Assert.False(IPAddressEX.IsLegalIPAddress("17"));
            Assert.False(IPAddressEX.IsLegalIPAddress("scope.local"));
            // Null gives false rather than an exception.
            Assert.False(IPAddressEX.IsLegalIPAddress(null));

            IPAddressEX literal = IPAddressEX.ParseHostname("192.168.1.20");
            Assert.True(literal.IsValidIpAddress);
            // The four bytes come back in the order written.
            Assert.Equal(new byte[] { 192, 168, 1, 20 }, literal.GetAddressBytes());

            IPAddressEX named = IPAddressEX.ParseHostname("localhost");
            // A name is not an address yet; LanName keeps the text as given.
            Assert.False(named.IsValidIpAddress);
            Assert.Equal("localhost", named.LanName);
            // The lookup resolves the name and fills IpAddressString.
            Assert.True(named.LookupIpAddress());
            Assert.Equal("127.0.0.1", named.IpAddressString);

            Assert.False(IPAddressEX.ReservedV4IpAddressEx.IsValidIpAddress);
            // Names under .invalid never resolve, so the lookup reports false.
            Assert.False(IPAddressEX.ParseHostname("no-such-host.invalid").LookupIpAddress());
        }

        // KtVisaCM pattern: changes live in memory until flushed; ReloadFile brings back the file's table.
        [Fact]
        public void ConflictTable_RoundTripsThroughFile()
        {
            // A unique name per run, so runs never share a table file.
            string file = Path.Combine(Path.GetTempPath(), "visacm-" + Guid.NewGuid().ToString("N") + ".txt");
            // A single installed-VISA row, tab separated, with GUID {AAAA}; the count read after
            // reloading it is 1.
            File.WriteAllText(file, "V\t2391\t1\t{AAAA}\t/opt/visa/libvisa.so\tTest VISA\t\n");
            Environment.SetEnvironmentVariable("VISACM_TABLE_FILE", file);
            try
            {
                // Every VISACM call returns 0 on success.
                Assert.Equal(0, VisaConflictMgr.VISACM_ReloadFile());
                int count;
                Assert.Equal(0, VisaConflictMgr.VISACM_GetInstalledVisaCount(out count));
                Assert.Equal(1, count);
                // Adds a handler for INSTR sessions on interface type 6, board 0, with {AAAA}
                // chosen; the later queries use the same type and board.
                Assert.Equal(0, VisaConflictMgr.VISACM_CreateHandler(6, 0, "INSTR", "{AAAA}", 1, "lan"));
                Assert.Equal(0, VisaConflictMgr.VISACM_SetVisaPreferred("{AAAA}"));
                // A GUID missing from the table gives a nonzero code.
                Assert.NotEqual(0, VisaConflictMgr.VISACM_SetVisaEnabled("{BBBB}", 0));
                short newer;
                // Writes the in-memory table to the file; what was set up to this point is what
                // survives.
                Assert.Equal(0, VisaConflictMgr.VISACM_FlushConflictFile(0, out newer));

                Assert.Equal(0, VisaConflictMgr.VISACM_SetVisaEnabled("{AAAA}", 0));
                Assert.Equal(0, VisaConflictMgr.VISACM_ClearEntireTable());
                // Reloading drops the unflushed disable and clear, bringing back the table as it
                // was flushed.
                Assert.Equal(0, VisaConflictMgr.VISACM_ReloadFile());
                // The queries that follow still succeed after Close and report the flushed state.
                Assert.Equal(0, VisaConflictMgr.VISACM_Close());

                short enabled, type, num, handlers, handlerType;
                var guid = new StringBuilder(256);
                var session = new StringBuilder(256);
                Assert.Equal(0, VisaConflictMgr.VISACM_GetVisaEnabled("{AAAA}", out enabled));
                // Enabled again, because the disable was never flushed.
                Assert.Equal(1, enabled);
                Assert.Equal(0, VisaConflictMgr.VISACM_GetResourceCount(out count));
                Assert.Equal(1, count);
                Assert.Equal(0, VisaConflictMgr.VISACM_QueryResource(0, out type, out num, session, out handlers));
                Assert.Equal("INSTR", session.ToString());
                // The session type matches without regard to case: "instr" finds the INSTR
                // handler.
                Assert.Equal(0, VisaConflictMgr.VISACM_FindChosenHandler(6, 0, "instr", guid, out handlerType));
                Assert.Equal("{AAAA}", guid.ToString());
                Assert.Equal(0, VisaConflictMgr.VISACM_GetVisaPreferred(guid));
                Assert.Equal("{AAAA}", guid.ToString());
            }
            finally
            {
                // Closes again in case an assert failed before the Close above, then removes the
                // temp file.
                VisaConflictMgr.VISACM_Close();
                File.Delete(file);
            }
        }

        // DrariTix GetIdnString: open a LAN device, write *IDN? with END, read the answer; a refused
        // address gives 0 and igeterrno tells why; an absent GPIB interface fails too.
        [Fact]
        public async Task Sicl_LanSessionQueriesIdnAndReportsOpenErrors()
        {
            // Port 0 lets the system pick a free port, which is then read back.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Environment.SetEnvironmentVariable("SICL_STUB_LAN_PORT", port.ToString());
            // Serves a single connection: it reads one line and answers only if that line is
            // exactly *IDN?.
            Task responder = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    if (reader.ReadLine() == "*IDN?")
                        writer.Write("ACME,Model 1,SN1,1.0\n");
                }
            });
            try
            {
                // The bracketed host is the loopback; the port comes from the environment variable
                // set above.
                int id = Sicl.iopen("lan;vxi11[127.0.0.1]:inst0");
                Assert.NotEqual(0, id);
                Assert.Equal(0, Sicl.itimeout(id, 5000));
                Assert.Equal(0, Sicl.ilock(id));
                int actual = 0, reason = 0;
                byte[] query = Encoding.ASCII.GetBytes("*IDN?");
                // actual receives the number of bytes written.
                Assert.Equal(0, Sicl.iwrite(id, query, query.Length, 1, ref actual));
                string idn = null;
                // Reads up to 1024 bytes; the trailing newline stays in the string.
                Assert.Equal(0, Sicl.iread(id, ref idn, 1024, ref reason));
                Assert.Equal("ACME,Model 1,SN1,1.0\n", idn);
                Assert.Equal(0, Sicl.iunlock(id));
                Assert.Equal(0, Sicl.iclose(id));
                // The responder must finish within 5 s; if the delay task wins instead, the assert
                // fails.
                Assert.Same(responder, await Task.WhenAny(responder, Task.Delay(5000)));
                // With the listener stopped, the next open is refused.
                listener.Stop();

                // 0 is the id returned for a session that failed to open.
                Assert.Equal(0, Sicl.iopen("lan[127.0.0.1]:inst0"));
                Assert.Equal("No connection", Sicl.igeterrstr(Sicl.igeterrno()));
                Assert.Equal(0, Sicl.iopen("gpib0,7"));
                // The absent GPIB interface reports error number 13.
                Assert.Equal(13, Sicl.igeterrno());
            }
            finally
            {
                listener.Stop();
            }
        }

        // ConnectionExpert.Server waits on the IO service's running event; LegacyIOLibrariesService, ConnectionExpert.Server.Components.PXI and ConnectionExpert.Server.Components.RemoteIoServer commands report false when the
        // service's command events are absent (no IO Libraries service on this machine).
        [Fact]
        public void IoService_RunningEventIsSetAndCommandsFailWithoutTheService()
        {
            IntPtr running = GlobalObjectsNative.OpenEvent(GlobalObjectsNative.EVENT_ALL_ACCESS, false, @"Global\__AgilentIOLibrariesServiceIsRunning");
            Assert.NotEqual(IntPtr.Zero, running);
            // The infinite wait returns at once only because the event is already signalled.
            Assert.Equal(GlobalObjectsNative.WAIT_OBJECT_0, GlobalObjectsNative.WaitForSingleObject(running, -1));
            Assert.True(GlobalObjectsNative.ResetEvent(running));
            // After the reset, a 50 ms wait times out, showing the signalled state was what let
            // the first wait return.
            Assert.Equal(GlobalObjectsNative.WAIT_TIMEOUT, GlobalObjectsNative.WaitForSingleObject(running, 50));
            // Signals the event again so it is left as it was found.
            Assert.True(GlobalObjectsNative.SetEvent(running));
            Assert.True(GlobalObjectsNative.CloseHandle(running));

            using (var controller = new WindowsEventController("Global\\NoSuchEvent"))
                Assert.False(controller.OpenEvent(EventAccessPriviledge.AllPriviledge, false));
            // No controller instance can be created without the service.
            Assert.Null(IoServiceController.CreateInstance());
            Assert.False(IoServiceController.CustomCommand(IoServiceController.Command.LegacyServicesIsEnabled));
        }
    }
}
