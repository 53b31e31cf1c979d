using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Makaretu.Dns;
using Newtonsoft.Json;
using Tests.Shared;
using Xunit;
using Xunit.Abstractions;

namespace LanComponents.Tests
{
    /// <summary>
    /// The server process with the LAN and remote-interface components, and ConnectionExpert.Client.Components.Communication's client on this process's node. The
    /// server's VXI-11 server search asks this machine (VXI11_BROADCAST_ADDRESS), where a test may answer as a remote IO server.
    /// The registry holds a HiSLIP software server advertised as "sim100", and a running instance (this process) of it.
    /// The suite's install folder (InstallDir) is a temp folder whose drivers folder the VXI-11 server agent watches, with
    /// Mono's managed watcher: the agent names that folder with backslashes, which MONO_IOMAP maps for file calls only.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private const string HislipKey = @"SOFTWARE\Keysight\IO Libraries\CurrentVersion\";

        public ServerFixture()
        {
            InstallDir = ProgramRunner.TempDir() + "/";
            Directory.CreateDirectory(InstallDir + "drivers");
            Server = ServerRunner.Start(registry =>
            {
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion", ("InstallDir", InstallDir));
                ServerRunner.SeedKey(registry, HislipKey + @"HislipServers\AcmeSim", ("ServerID", "AcmeSim1"), ("Manufacturer", "Acme Instruments"),
                    ("Model", "SIM100"), ("AdvertiseAs", "sim100"), ("ModelRegEx", "sim[0-9]+"), ("IsSoftwareServer", 1));
                ServerRunner.SeedKey(registry, HislipKey + @"HislipInstances\1", ("DeviceName", "hislip_sim7"), ("PortNumber", 4880),
                    ("ProcessID", Process.GetCurrentProcess().Id));
            }, new Dictionary<string, string> { { "VXI11_BROADCAST_ADDRESS", "127.0.0.1" }, { "MONO_MANAGED_WATCHER", "1" } });
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Client.Initialize();
        }

        public ServerRunner Server { get; }

        public KingfisherCommunicationClient Client { get; }

        public string InstallDir { get; }

        /// <summary>Calls a route; the answer's metadata, or an exception with the route's error text.</summary>
        public IMetaDictionary Call(string method, object data = null, int timeout = 30000)
        {
            return RouteCalls.Send(Client, method, data, timeout).GetMetadata();
        }

        /// <summary>The manual-add parameters an agent offers for a kind of element, with the given values put in.</summary>
        public MetaDictionary AddParameters(string agent, string kind, IDictionary<string, string> values)
        {
            var parameters = Call("Ace-GetManualAddParameters", new MetaDictionary { { "AgentName", agent }, { "DeviceIdentifier", kind } }).GetMetadata("DeviceParameters");
            foreach (var pair in values)
                parameters[pair.Key] = pair.Value;
            return parameters;
        }

        public IMetaDictionary Request(string agent, string kind, MetaDictionary parameters)
        {
            return new MetaDictionary { { "AgentName", agent }, { "DeviceIdentifier", kind }, { "DeviceParameters", parameters } };
        }

        /// <summary>Polls ACE-DoGetInstruments until an instrument matches (as JSON), or the time is up.</summary>
        public string WaitForInstrument(Func<string, bool> match, int timeoutMilliseconds = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var instruments = (IEnumerable<object>)Call("ACE-DoGetInstruments").GetProperty<object>("Instruments");
                var found = instruments.Select(i => JsonConvert.SerializeObject(i)).FirstOrDefault(match);
                if (found != null || DateTime.UtcNow > deadline)
                    return found;
                Thread.Sleep(500);
            }
        }

        /// <summary>Deletes an instrument listed by ACE-DoGetInstruments (given as JSON) by its addresses' ids.</summary>
        public void Delete(string instrument)
        {
            foreach (var address in JsonConvert.DeserializeObject<Dictionary<string, object>>(instrument)["Addresses"] as Newtonsoft.Json.Linq.JArray)
                Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", (string)address["PersistentId"] } });
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(InstallDir, true);
        }
    }

    /// <summary>An LXI instrument's web server on this machine (port 80, as the LAN agent asks for it): its identification page.</summary>
    public sealed class LxiPage : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public LxiPage(string manufacturer, string model, string serial, string firmware, params string[] addresses)
        {
            Func<string> xml = () => "<LXIDevice><Manufacturer>" + manufacturer + "</Manufacturer><Model>" + model + "</Model><SerialNumber>" + serial +
                         "</SerialNumber><FirmwareRevision>" + firmware + "</FirmwareRevision><" + InterfaceElement + " InterfaceType=\"LXI\" IPType=\"IPv4\">" +
                         string.Concat(addresses.Select(a => "<InstrumentAddressString>" + a + "</InstrumentAddressString>")) + "</" + InterfaceElement + "></LXIDevice>";
            mListener.Prefixes.Add("http://+:80/");
            mListener.Start();
            Task.Run(() =>
            {
                while (mListener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = mListener.GetContext(); } catch (Exception) { return; }
                    string path = context.Request.Url.AbsolutePath;
                    context.Response.StatusCode = path == "/" || path == "/lxi/identification" ? 200 : 404;
                    byte[] body = Encoding.UTF8.GetBytes(path == "/lxi/identification" ? xml() : "");
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>The element the page lists the network interface in: Interface, or the older NetworkInterface.</summary>
        public string InterfaceElement { get; set; } = "Interface";

        public void Dispose()
        {
            mListener.Stop();
            mListener.Close();
        }
    }

    /// <summary>
    /// The portmapper of a remote IO server on this machine (UDP 127.0.0.1:111): answers every GETPORT call with the
    /// VXI-11 core channel's port.
    /// </summary>
    public sealed class Portmapper : IDisposable
    {
        private readonly UdpClient mUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 111));

        public Portmapper()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] call;
                    try { call = mUdp.Receive(ref from); } catch (Exception) { return; }
                    // REPLY to the call's xid: MSG_ACCEPTED, AUTH_NULL verifier, SUCCESS, port 1024
                    var reply = new byte[28];
                    Array.Copy(call, reply, 4);
                    reply[7] = 1;
                    reply[26] = 4;
                    mUdp.Send(reply, reply.Length, from);
                }
            });
        }

        public void Dispose()
        {
            mUdp.Close();
        }
    }

    public class LanTests : IClassFixture<ServerFixture>
    {
        private const string LanAgent = "IoAgentTcpip";
        private readonly ServerFixture mServer;
        private readonly ITestOutputHelper mOut;

        public LanTests(ServerFixture server, ITestOutputHelper output)
        {
            mServer = server;
            mOut = output;
        }

        /// A LAN instrument added by host name is verified through its LXI identification page, which fills in its
        /// details; once added it is listed by ACE-DoGetInstruments and is in the configuration snapshot.
        [Fact]
        public void LanInstrumentAddedByHostNameIsIdentifiedFromItsLxiPageAndListed()
        {
            using (new LxiPage("Acme", "LX" + Guid.NewGuid().ToString("N").Substring(0, 6), "SN42", "1.2", "TCPIP::127.0.0.1::inst0::INSTR"))
            {
                string model = null;
                var parameters = mServer.AddParameters(LanAgent, "LAN instrument", new Dictionary<string, string> { { "TcpipHostName", "localhost" } });

                var verify = mServer.Call("Ace-VerifyDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
                mOut.WriteLine(JsonConvert.SerializeObject(verify));
                Assert.Equal(KnownConstants.DisplayState_Verified, verify.GetString("VerifyStatus"));

                var session = mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
                mOut.WriteLine(JsonConvert.SerializeObject(session));
                var listed = mServer.WaitForInstrument(i => i.Contains("TCPIP0::localhost::inst0::INSTR"));
                mOut.WriteLine(listed ?? "(not listed)");
                Assert.NotNull(listed);
                Assert.Contains("Acme", listed);
                Assert.Contains("SN42", listed);
                var snapshot = JsonConvert.SerializeObject(mServer.Call("ACE-ConfigurationSnapshot"));
                mOut.WriteLine(snapshot);
                Assert.Contains("TCPIP0::localhost::inst0::INSTR", snapshot);
                mServer.Delete(listed);
            }
        }

        /// An identification page that lists its addresses in a NetworkInterface element verifies the instrument too.
        [Fact]
        public void LanInstrumentWhosePageUsesNetworkInterfaceIsVerified()
        {
            using (new LxiPage("Acme", "LX" + Guid.NewGuid().ToString("N").Substring(0, 6), "SN43", "1.2", "TCPIP::127.0.0.1::inst0::INSTR") { InterfaceElement = "NetworkInterface" })
            {
                var parameters = mServer.AddParameters(LanAgent, "LAN instrument", new Dictionary<string, string> { { "TcpipHostName", "localhost" } });
                var verify = mServer.Call("Ace-VerifyDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
                mOut.WriteLine(JsonConvert.SerializeObject(verify));
                Assert.Equal(KnownConstants.DisplayState_Verified, verify.GetString("VerifyStatus"));
            }
        }

        /// A LAN SOCKET instrument is verified through *IDN? (its answer ends at the line feed), and once added it is
        /// listed with the model from that answer.
        [Fact]
        public void LanSocketInstrumentIsVerifiedFromItsIdnAnswer()
        {
            string exe = ProgramRunner.Exe("stubs/Instrument", "Instrument.exe");
            using (var instrument = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    string port = instrument.StandardOutput.ReadLine().Split(':')[1];
                    var parameters = mServer.AddParameters(LanAgent, "LAN instrument", new Dictionary<string, string>
                    {
                        { "TcpipIpAddressString", "127.0.0.1" }, { "TcpipProtocol", "LxiSocket" }, { "TcpipPort", port }
                    });
                    var verify = mServer.Call("Ace-VerifyDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
                    mOut.WriteLine(JsonConvert.SerializeObject(verify));
                    Assert.Equal(KnownConstants.DisplayState_Verified, verify.GetString("VerifyStatus"));

                    mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
                    var listed = mServer.WaitForInstrument(i => i.Contains("TCPIP0::127.0.0.1::" + port + "::SOCKET") && i.Contains("SCPI Instrument"));
                    Assert.NotNull(listed);
                    mServer.Delete(listed);
                }
                finally
                {
                    instrument.Kill();
                }
            }
        }

        /// An address where no instrument answers fails verification, and once added it is listed as failed, with the
        /// reason the agent gives.
        [Fact]
        public void UnreachableLanInstrumentIsMarkedFailed()
        {
            var parameters = mServer.AddParameters(LanAgent, "LAN instrument", new Dictionary<string, string>
            {
                { "TcpipIpAddressString", "127.0.0.1" }, { "TcpipProtocol", "LxiSocket" }, { "TcpipPort", "5999" }
            });

            var verify = mServer.Call("Ace-VerifyDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
            mOut.WriteLine(JsonConvert.SerializeObject(verify));
            Assert.Equal(KnownConstants.DisplayState_Failed, verify.GetString("VerifyStatus"));
            Assert.NotEmpty(verify.GetString("VerifyDetails"));

            mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request(LanAgent, "LAN instrument", parameters));
            var listed = mServer.WaitForInstrument(i => i.Contains("TCPIP0::127.0.0.1::5999::SOCKET"));
            mOut.WriteLine(listed ?? "(not listed)");
            Assert.NotNull(listed);
            Assert.Contains("\"Status\":\"Failed\"", listed);
            mServer.Delete(listed);
        }

        /// A remote GPIB, USB and serial interface (an interface another host serves) is added by its host name and is
        /// listed with the interfaces in use, under its own VISA interface id.
        [Theory]
        [InlineData("IoAgentGpibRemote", "Remote GPIB interface", "GPIB")]
        [InlineData("IoAgentUsbRemote", "Remote USB interface", "USB")]
        [InlineData("IoAgentAsrlRemote", "Remote serial instrument", "ASRL")]
        public void RemoteInterfaceIsAddedByHostNameAndListed(string agent, string kind, string visaPrefix)
        {
            var parameters = mServer.AddParameters(agent, kind, new Dictionary<string, string> { { "Hostname", "localhost" } });
            mOut.WriteLine(JsonConvert.SerializeObject(parameters));
            string visaId = parameters.GetString("VisaName");
            Assert.StartsWith(visaPrefix, visaId);

            try
            {
                mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request(agent, kind, parameters));
                string thumbs = null;
                for (int i = 0; i < 60 && (thumbs == null || !thumbs.Contains(parameters.GetString("PersistentId"))); i++, Thread.Sleep(500))
                    thumbs = JsonConvert.SerializeObject(mServer.Call("Ace-GetUsedInterfaceThumbs"));
                mOut.WriteLine(thumbs);
                Assert.Contains("\"PersistentId\":\"" + parameters.GetString("PersistentId") + "\",\"AgentName\":\"" + agent + "\",\"VisaAddress\":\"" + visaId + "\"", thumbs);
            }
            finally
            {
                mServer.Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", parameters.GetString("PersistentId") } });
            }
        }

        /// Device discovery on a remote GPIB interface whose host answers but whose GPIB search cannot start (the host
        /// passes no GPIB command) ends its SICL sessions: every connection it made to the host is closed.
        [Fact]
        public void RemoteGpibDiscoveryThatCannotSearchClosesItsSession()
        {
            var host = new TcpListener(IPAddress.Loopback, 5025);
            host.Start();
            var parameters = mServer.AddParameters("IoAgentGpibRemote", "Remote GPIB interface", new Dictionary<string, string> { { "Hostname", "127.0.0.1" } });
            try
            {
                mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request("IoAgentGpibRemote", "Remote GPIB interface", parameters));
                Assert.True(mServer.Server.WaitForOutput("RemoteGpib.InterfaceDoDiscovery: IfindCmdOpen", 60000));
                while (host.Pending())
                    using (var connection = host.AcceptTcpClient())
                    {
                        connection.ReceiveTimeout = 10000;
                        Assert.Equal(0, connection.GetStream().Read(new byte[1], 0, 1));
                    }
            }
            finally
            {
                mServer.Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", parameters.GetString("PersistentId") } });
                host.Stop();
            }
        }

        /// A LAN interface added by hand (the next free TCPIPn) is listed beside TCPIP0, which stays configured and listed.
        [Fact]
        public void LanInterfaceIsAddedBesideTcpip0()
        {
            var parameters = mServer.AddParameters(LanAgent, "LAN interface", new Dictionary<string, string>());
            Func<IEnumerable<object>> ids = () => (IEnumerable<object>)mServer.Call("Ace-GetUsedInterfaceids").GetProperty<object>("VisaInterfaceIds");
            mServer.Call("Ace-AddOrUpdateDeviceManually", mServer.Request(LanAgent, "LAN interface", parameters));
            Assert.True(RouteCalls.Until(() => ids().Contains(parameters.GetString("VisaName"))));
            Assert.Contains("TCPIP0", ids());
            mServer.Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", parameters.GetString("PersistentId") } });
        }

        /// A remote-interface search reports its progress on AceRemoteDeviceSearchStatus and answers with the remote IO
        /// servers it found (here this machine, answering the portmapper as a VXI-11 server does); a search that is
        /// cancelled (Ace-CancelRemoteFind with its session tag) stops after its current pass and says so.
        [Fact]
        public void RemoteSearchReportsProgressFindsTheServerAndIsCancelled()
        {
            var progress = new BlockingCollection<IMetaDictionary>();
            mServer.Client.Subscribe("AceRemoteDeviceSearchStatus", (topic, body) => progress.Add(body.GetMetadata()));
            using (var portmapper = new Portmapper())
            {
                var found = mServer.Call("Ace-FindRemoteDevices", Find("IoAgentGpibRemote", "tag-1"));
                var json = JsonConvert.SerializeObject(found);
                mOut.WriteLine(json);
                Assert.Contains("127.0.0.1", json);
                Assert.Contains("gpib0", json);
                Assert.True(WaitFor(progress, m => m.GetString("FindSessionTag") == "tag-1" && m.GetString("RemoteStatusMessage") == "Search complete"));
                var messages = progress.Select(m => JsonConvert.SerializeObject(m)).ToList();
                messages.ForEach(mOut.WriteLine);
                Assert.Contains(messages, m => m.Contains("tag-1") && m.Contains("pass 1 of 3"));
                Assert.Contains(messages, m => m.Contains("tag-1") && m.Contains("\"RemoteIpAddress\":\"127.0.0.1\""));

                var watch = Stopwatch.StartNew();
                var search = Task.Run(() => mServer.Call("Ace-FindRemoteDevices", Find("IoAgentUsbRemote", "tag-2")));
                Assert.True(WaitFor(progress, m => m.GetString("FindSessionTag") == "tag-2"));
                var cancelled = mServer.Call("Ace-CancelRemoteFind", new MetaDictionary { { "DeviceParameters", new MetaDictionary { { "FindSessionTag", "tag-2" } } } });
                mOut.WriteLine(JsonConvert.SerializeObject(cancelled));
                Assert.True(cancelled.ContainsKey("DiscoveredRemoteDevices"));
                Assert.True(search.Wait(15000));
                Assert.True(watch.ElapsedMilliseconds < 2900, "the search ran all its passes");
                Assert.True(WaitFor(progress, m => m.GetString("FindSessionTag") == "tag-2" && m.GetString("RemoteStatusMessage") == "Search cancelled"));
            }
            Assert.Equal("Session not found", Assert.Throws<InvalidOperationException>(() =>
                mServer.Call("Ace-CancelRemoteFind", new MetaDictionary { { "DeviceParameters", new MetaDictionary { { "FindSessionTag", "tag-2" } } } })).Message);
        }

        /// The HiSLIP software servers registered on this machine are listed as localhost instruments: one under the name it
        /// advertises, one under the device name of its running instance.
        [Fact]
        public void RegisteredHislipSoftwareServersAreListed()
        {
            foreach (var name in new[] { "hislip_sim100", "hislip_sim7" })
            {
                var listed = mServer.WaitForInstrument(i => i.Contains("TCPIP0::127.0.0.1::" + name + "::INSTR"));
                mOut.WriteLine(listed ?? "(not listed)");
                Assert.NotNull(listed);
                Assert.Contains("\"Status\":\"Verified\"", listed);
                Assert.Contains("SIM100", listed);
            }
        }

        /// The ZED LAN server configuration is read from its file, replaced, and read back.
        [Fact]
        public void ZedOptionsAreReadAndUpdated()
        {
            const string file = "/usr/share/Keysight/Keysight IO Libraries/HislipServerConfiguration.json";
            byte[] saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                File.WriteAllText(file, "{\"HislipPort\":4880,\"StartServers\":true}");
                Assert.Equal(4880, mServer.Call("Ace-GetZEDOptions").GetInt("HislipPort"));
                var updated = mServer.Call("Ace-UpdateZEDOptions", new MetaDictionary { { "HislipPort", 4881 }, { "StartServers", false } });
                mOut.WriteLine(JsonConvert.SerializeObject(updated));
                Assert.Equal(4881, updated.GetInt("HislipPort"));
                Assert.False(mServer.Call("Ace-GetZEDOptions").GetBool("StartServers", true));
                Assert.Contains("\"HislipPort\":4881", File.ReadAllText(file));
            }
            finally
            {
                if (saved != null)
                    File.WriteAllBytes(file, saved);
                else
                    File.Delete(file);
            }
        }

        /// The VXI-11 server's driver put into (or taken out of) the drivers folder while the server runs reconfigures the
        /// VXI-11 server interfaces that DeviceIO.config names, also when it is put back after its removal.
        [Fact]
        public void ReplacingTheVxi11ServerDriverReconfiguresItsInterfaces()
        {
            const string ConfigDir = "/usr/share/Keysight/Keysight IO Libraries/DeviceIO", ConfigFile = ConfigDir + "/DeviceIO.config";
            string driver = mServer.InstallDir + "drivers/AgilentLan488Server32.dll", old = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            Func<bool> listed = () => ((IEnumerable<object>)mServer.Call("Ace-GetUsedInterfaceids").GetProperty<object>("VisaInterfaceIds")).Contains("GPIB27");
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, "<DeviceIO><VXI-11Interfaces><Interface IntfSection=\"INTF297\" name=\"inst0\" visaname=\"GPIB27\" " +
                "Interface=\"AgilentLan488Server\" LU=\"8\" BusAddr=\"21\" /></VXI-11Interfaces></DeviceIO>");
            try
            {
                for (int round = 0; round < 2; round++) // the second round puts the removed driver back
                {
                    File.WriteAllText(driver, "v1");
                    Assert.True(RouteCalls.Until(listed));
                    File.Delete(driver);
                    Assert.True(RouteCalls.Until(() => !listed()));
                }
            }
            finally
            {
                File.Delete(driver);
                if (old == null) File.Delete(ConfigFile); else File.WriteAllText(ConfigFile, old);
            }
        }

        private static bool WaitFor(BlockingCollection<IMetaDictionary> messages, Func<IMetaDictionary, bool> match)
        {
            for (int i = 0; i < 200 && !messages.ToList().Any(match); i++)
                Thread.Sleep(50);
            return messages.ToList().Any(match);
        }

        private static MetaDictionary Find(string agent, string tag)
        {
            return new MetaDictionary { { "AgentName", agent }, { "DeviceParameters", new MetaDictionary { { "LanHostVisaId", "TCPIP0" }, { "FindSessionTag", tag } } } };
        }

        /// An LXI instrument announced by mDNS on this machine is added: the agent reads the LXI identification page of
        /// the announced host and adds one instrument per address the page lists.
        [Fact]
        public void InstrumentAnnouncedByMdnsIsAdded()
        {
            string model = "MD" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (new LxiPage("Acme", model, "SN7", "2.0", "TCPIP::127.0.0.1::hislip0::INSTR"))
            using (var mdns = new MulticastService())
            using (var sd = new ServiceDiscovery(mdns))
            {
                var profile = new ServiceProfile("instr-" + model, "_lxi._tcp", 80, new[] { IPAddress.Loopback });
                profile.AddProperty("Manufacturer", "Acme");
                profile.AddProperty("Model", model);
                sd.Advertise(profile);
                mdns.Start();
                sd.Announce(profile); // as an instrument that comes up announces itself

                var listed = mServer.WaitForInstrument(i => i.Contains(model), 60000);
                mOut.WriteLine(listed ?? "(not listed)");
                Assert.NotNull(listed);
                Assert.Contains("TCPIP0::127.0.0.1::hislip0::INSTR", listed);
                sd.Unadvertise(profile);
            }
        }
    }
}
