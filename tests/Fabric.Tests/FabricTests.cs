/*
 * Runs the fabric end to end in one process. HubFixture starts the hub host on a loopback port and
 * links two nodes, A and B, to it, and FabricTests shares that fixture to call services, publish
 * topics, time out calls and move files between the nodes. The same class also checks the binary
 * and JSON coders and the secure handshake. FabricPartsTests covers pieces that need no hub: the
 * file logger, the memory stream and how MManager finds its link server. Tests that cross nodes
 * poll against a deadline, because delivery there is asynchronous.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Fabric.Tests
{
    /// <summary>A hub on a free loopback port, hosted by this process's node, with two linked nodes A and B.</summary>
    public sealed class HubFixture : IDisposable
    {
        public HubFixture()
        {
            // The listener reads its port as a short, so the port is picked below 32768.
            Port = 20000 + new Random().Next(12000);
            // Starting a listener on a port that is already taken throws, so a clash fails here
            // rather than inside the hub host.
            var probe = new TcpListener(IPAddress.Loopback, Port);
            probe.Start();
            probe.Stop();
            // The host starts before the nodes, because Link waits for each node to report that it
            // is connected.
            MManagerHost.Start(Port);
            NodeA = Link("nodeA");
            NodeB = Link("nodeB");
        }

        public int Port { get; }

        public CommunicationManager NodeA { get; }

        public CommunicationManager NodeB { get; }

        public void Dispose()
        {
            MManagerHost.Stop();
        }

        /// <summary>A further node linked to the hub the way RemoteConnection.Establish links the process node.</summary>
        private CommunicationManager Link(string id)
        {
            CommunicationManager node = CommunicationManager.CreateWithFixedId(id);
            var notifier = new CommunicationClientMonitor.MonitorNotifierAdapter(LogManager.GetLogger(id));
            new CommunicationClientMonitor(node, new ArgMap { { "hostport", "tcp:127.0.0.1:" + Port } }, notifier);
            // Fails the fixture if a node takes more than 15 seconds to link.
            Assert.True(notifier.GetConnectedEvent().WaitOne(15000), id + " did not link to the hub");
            return node;
        }
    }

    public class FabricTests : IClassFixture<HubFixture>
    {
        private readonly HubFixture hub;

        public FabricTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void ServiceOnOneNodeAnswersCallWaitFromTheOtherAndErrorsArriveAsErrors()
        {
            // The service is hosted on B and called from A, so each call and its reply pass
            // through the hub.
            var service = new MService("Test.Inventory", new ArgMap(), hub.NodeB);
            service.ServiceCalledCallback = p =>
            {
                // The operation "fail" answers with an error text and no result; any other
                // operation echoes the payload, a mixed list and the operation id.
                if (p.OperationId == "fail")
                {
                    p.ResponseCallback(null, "bad request: " + p.Payload.GetString("why"));
                    return;
                }

                p.ResponseCallback(new ArgMap
                {
                    { "echo", p.Payload },
                    { "items", new ArgList { 1, "two", new ArgMap { { "three", 3.5 } } } },
                    { "opId", p.OperationId },
                }, null);
            };
            service.Start();
            try
            {
                // Waits up to 10 seconds until A can see the service name, so the call below does
                // not find the service unregistered.
                Assert.True(CommunicationDirectory.WaitForServiceReady("Test.Inventory", null, 10000, hub.NodeA));

                var request = new ArgMap { { "name", "scope" }, { "inner", new ArgMap { { "id", 42L }, { "tags", new ArgList { "a", "b" } } } } };
                // The operation id is free text to this service, so ACE-DoGetInstruments is simply
                // passed through and echoed back.
                ArgMap reply = hub.NodeA.CallWait(hub.NodeA.ServiceNode, "Test.Inventory", "ACE-DoGetInstruments", request, 5000);

                Assert.Equal("ACE-DoGetInstruments", reply.GetString("opId"));
                // Paths use | to step into nested maps, so echo|inner|id reads 42 from the echoed
                // request.
                Assert.Equal("scope", reply.GetString("echo|name"));
                Assert.Equal(42L, reply.GetLong("echo|inner|id"));
                Assert.Equal(new ArgList { "a", "b" }, reply.GetArgMap("echo|inner").GetArgList("tags"));
                ArgList items = reply.GetArgList("items");
                Assert.Equal(1, items[0]);
                Assert.Equal("two", items[1]);
                Assert.Equal(3.5, ((ArgMap)items[2]).Get("three"));

                // An error text from the service comes out of CallWait as a MessageException with
                // code ServiceHandlerException.
                var error = Assert.Throws<MessageException>(() => hub.NodeA.CallWait(hub.NodeA.ServiceNode, "Test.Inventory", "fail", new ArgMap { { "why", "no such model" } }, 5000));
                Assert.Contains("bad request: no such model", error.Message);
                Assert.Equal(MessageErrorCode.ServiceHandlerException, error.MessageErrorCode);

                string asyncError = null;
                var done = new ManualResetEvent(false);
                // The asynchronous Call reports the same error through its error callback; both
                // callbacks set done, so either kind of reply ends the wait.
                hub.NodeA.Call(hub.NodeA.ServiceNode, "Test.Inventory", "fail", new ArgMap { { "why", "async" } }, r => done.Set(), e => { asyncError = e; done.Set(); }, 5000);
                Assert.True(done.WaitOne(5000));
                Assert.Contains("bad request: async", asyncError);
            }
            finally
            {
                service.Close();
            }
        }

        [Fact]
        public void PublishedTopicReachesSubscriberOnAnotherNode()
        {
            var received = new ManualResetEvent(false);
            string gotTopic = null;
            ArgMap gotMap = null;
            // The callback runs on a fabric thread, and the test reads its values only after
            // received is set.
            SubscriberCallback subscriber = (topic, map) =>
            {
                gotTopic = topic;
                gotMap = map;
                received.Set();
            };
            hub.NodeA.AddSubscriber("InstrumentsChanges", subscriber);
            try
            {
                var watch = Stopwatch.StartNew();
                // Publishes again every 200 ms until one arrives or 10 seconds pass, because the
                // subscription is not known to be active at the first publish.
                while (!received.WaitOne(200) && watch.ElapsedMilliseconds < 10000)
                {
                    hub.NodeB.Publish("InstrumentsChanges", new ArgMap { { "added", new ArgList { new ArgMap { { "alias", "scope1" } } } } });
                }

                // WaitOne(0) only reads the event's state, so this holds whichever way the loop
                // ended.
                Assert.True(received.WaitOne(0), "publish never arrived");
                Assert.Equal("InstrumentsChanges", gotTopic);
                Assert.Equal("scope1", ((ArgMap)gotMap.GetArgList("added")[0]).GetString("alias"));
            }
            finally
            {
                // Removed in finally, so the shared node keeps no subscriber from this test.
                hub.NodeA.RemoveSubscriber("InstrumentsChanges", subscriber);
            }
        }

        [Fact]
        public void CallsNobodyAnswersTimeOut()
        {
            var watch = Stopwatch.StartNew();
            // An unknown service name fails with InvalidOperationException, and only after about
            // the timeout, as the 1400 ms floor asserts.
            var unregistered = Assert.Throws<InvalidOperationException>(() => hub.NodeA.CallWait(hub.NodeA.ServiceNode, "Nobody.Registered", "op", new ArgMap(), 1500));
            Assert.Contains("No registered service 'Nobody.Registered'", unregistered.Message);
            Assert.InRange(watch.ElapsedMilliseconds, 1400, 10000);

            watch.Restart();
            // An unknown node id gets no answer at all, so the call ends with code Timeout after
            // the same wait.
            var unanswered = Assert.Throws<MessageException>(() => hub.NodeA.CallWait("noSuchNode", "svc", "op", new ArgMap(), 1500));
            Assert.Equal(MessageErrorCode.Timeout, unanswered.MessageErrorCode);
            Assert.Contains("Timeout for response", unanswered.Message);
            Assert.InRange(watch.ElapsedMilliseconds, 1400, 10000);
        }

        [Fact]
        public void BinaryCoderRoundTripsEveryValueType()
        {
            var when = new DateTime(2026, 12, 18, 11, 30, 0, DateTimeKind.Utc);
            // One entry for each value kind the coder has to carry, including null, typed arrays,
            // nested lists and maps, and an enum.
            var map = new ArgMap
            {
                { "null", null }, { "true", true }, { "false", false }, { "byte", (byte)200 }, { "sbyte", (sbyte)-5 },
                { "short", (short)-300 }, { "ushort", (ushort)60000 }, { "int", -70000 }, { "uint", 4000000000u },
                { "long", long.MinValue }, { "ulong", ulong.MaxValue }, { "float", 1.5f }, { "double", Math.PI },
                { "decimal", 12345.6789m }, { "char", 'Ω' }, { "string", "tëxt" }, { "empty", string.Empty },
                { "date", when }, { "span", TimeSpan.FromMilliseconds(1234) }, { "guid", Guid.NewGuid() },
                { "bytes", new byte[] { 0, 1, 255 } }, { "doubles", new[] { 0.5, -1.0 } }, { "ints", new[] { 1, 2, 3 } },
                { "strings", new[] { "a", null, "c" } }, { "bools", new[] { true, false } },
                { "list", new ArgList { 1, "x", null, new ArgList { 2L } } },
                { "nested", new ArgMap { { "deeper", new ArgMap { { "k", "v" } } } } },
                { "enum", MessageErrorCode.Timeout },
            };

            // Encodes with each byte order, but decodes with a new coder given no flags, so the
            // stream itself must tell the decoder its order.
            foreach (bool bigEndian in new[] { false, true })
            {
                var coder = new LxiBinaryObjectCoder();
                coder.InitCodingFlags(new ArgMap { { "byteOrder", bigEndian ? "B" : "L" } });
                var stream = new MemoryStream();
                coder.Encode(stream, map);
                stream.Position = 0;
                var back = (ArgMap)new LxiBinaryObjectCoder().Decode(stream);

                Assert.Equal(map.Count, back.Count);
                foreach (var entry in map)
                {
                    // An enum does not keep its type: it comes back as its int value, so that
                    // value is what the entry is compared with.
                    object expected = entry.Key == "enum" ? (object)(int)MessageErrorCode.Timeout : entry.Value;
                    Assert.True(back.ContainsKey(entry.Key), entry.Key);
                    // Types are compared first, so a value returned as another type, such as a
                    // ushort coming back as an int, fails with a type message.
                    Assert.Equal(expected?.GetType(), back[entry.Key]?.GetType());
                    Assert.Equal(expected, back[entry.Key]);
                }

                // Decoding must consume exactly the bytes that were written, leaving nothing
                // unread in the stream.
                Assert.Equal(stream.Length, stream.Position);
            }
        }

        [Fact]
        public void NamedFileSentToANodeOnTheSameMachineArrivesWhole()
        {
            string path = Path.GetTempFileName();
            byte[] content = { 1, 2, 3, 4, 5 };
            File.WriteAllBytes(path, content);
            var received = new MemoryStream();
            var sender = new FileTransfer { MyCommunicationManager = hub.NodeA };
            var receiver = new FileTransfer { MyCommunicationManager = hub.NodeB };
            // The receiver starts from the sender's wire description, and the transfer runs in the
            // background, polled below for up to 10 seconds.
            sender.StartSending(path);
            receiver.StartReceiving(sender.ToWire(), received);

            var watch = Stopwatch.StartNew();
            while (!receiver.IsComplete && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }

            // Compared even if the deadline passed, so a stalled transfer shows up as missing
            // bytes.
            Assert.Equal(content, received.ToArray());
            File.Delete(path);
        }

        [Fact]
        public void DownloadedAppReplacesTheInstalledOneOfTheSameName()
        {
            // A unique name keeps runs from meeting each other's files; apps and downloads are
            // folders under the working directory.
            string name = "app-" + Guid.NewGuid().ToString("N") + ".zip";
            string installed = Path.Combine(Directory.CreateDirectory("apps").FullName, name);
            string downloaded = Path.Combine(Directory.CreateDirectory("downloads").FullName, name);
            string source = Path.GetTempFileName();
            File.WriteAllBytes(installed, new byte[] { 9, 9 });
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            var sender = new FileTransfer { MyCommunicationManager = hub.NodeA };
            sender.StartSending(source);
            // Asks the hub's mManager service to download the sent file under this name; the
            // downloads copy disappearing is then taken as the sign that it replaced the installed
            // one.
            hub.NodeA.CallWait(hub.NodeA.ServiceNode, "mManager", "download", new ArgMap { { "filename", name }, { "ft", sender.ToWire() } }, 5000);

            var watch = Stopwatch.StartNew();
            while (File.Exists(downloaded) && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }

            // The installed app now holds the sent bytes 1, 2, 3 instead of 9, 9.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(installed));
            File.Delete(installed);
            File.Delete(downloaded);
            File.Delete(source);
        }

        [Fact]
        public void TimeoutDiagnosisLeavesTheProcessNodeOpen()
        {
            // The process-wide node is captured first, so the check can tell whether diagnosis
            // replaced it.
            CommunicationManager processNode = CommunicationManager.Instance;
            MUtilities.DiagnoseTimeout("Nobody.Registered", hub.NodeA);
            Assert.Same(processNode, CommunicationManager.Instance);
        }

        [Fact]
        public void JsonTextCarriesEnumsCharsAndGuidsAsStrings()
        {
            var guid = Guid.NewGuid();
            // Round trip through JSON text; the decoded map is read as a plain IDictionary.
            var back = (IDictionary)Json.Decode(Json.Encode(new ArgMap { { "enum", MessageErrorCode.Timeout }, { "char", 'x' }, { "guid", guid } }));
            Assert.Equal("Timeout", back["enum"]);
            Assert.Equal("x", back["char"]);
            Assert.Equal(guid.ToString(), back["guid"]);
        }

            [Fact]
        public void SecureHandshakeAcceptsTheStoredPasswordOnlyAndNeverSendsIt()
        {
            // The server side receives only the stored, hashed parameters for admin, never the
            // plain password.
            ArgMap stored = MUtilities.HashLocalUserParameters("admin", "s3cret");
            foreach (string password in new[] { "s3cret", "wrong" })
            {
                IHandshakeHandler client = new SecureHandshake();
                IHandshakeHandler server = new SecureHandshake();
                client.InitLocalContext(true, new ArgMap { { "user", "admin" }, { "password", password } });
                server.InitLocalContext(false, stored);

                ArgMap toServer = client.Pack();
                // At most four rounds: a null packet from the server ends the exchange, and the
                // client sends an empty map when it has nothing more to send.
                for (int round = 0; round < 4 && !(client.IsComplete() && server.IsComplete()); round++)
                {
                    // The password, right or wrong, must not appear in any encoded packet from the
                    // client.
                    Assert.DoesNotContain(password, Json.Encode(toServer));
                    server.Unpack(toServer);
                    ArgMap toClient = server.Pack();
                    if (toClient == null)
                    {
                        break;
                    }

                    client.Unpack(toClient);
                    toServer = client.Pack() ?? new ArgMap();
                }

                bool expected = password == "s3cret";
                // The server completes in both cases, and only the right password makes both sides
                // authentic.
                Assert.True(server.IsComplete());
                Assert.Equal(expected, server.IsAuthentic());
                Assert.Equal(expected, client.IsAuthentic());
            }
        }
    }

    public class FabricPartsTests
    {
        [Fact]
        public void FileLoggerSetTwiceWritesEachEntryOnceAndStopsOnNull()
        {
            string first = Path.GetTempFileName();
            string second = Path.GetTempFileName();
            string entry = "entry " + Guid.NewGuid();
            Logger logger = LogManager.GetLogger("FileLoggerTest");
            // Error level lets logger.Error write; it is set back to Off in finally, so other
            // tests write nothing to a file.
            FileLogger.SetLogLevel(LogLevel.Error);
            try
            {
                FileLogger.SetFile(first);
                // A second SetFile replaces the first, so the entry must appear in the second file
                // exactly once, and splitting on it gives two parts.
                FileLogger.SetFile(second);
                logger.Error(entry);
                // Nothing may be written after SetFile(null); the later line contains the entry
                // again, so writing it would make three parts.
                FileLogger.SetFile(null);
                logger.Error("after " + entry);
            }
            finally
            {
                FileLogger.SetLogLevel(LogLevel.Off);
            }

            Assert.Equal(2, File.ReadAllText(second).Split(new[] { entry }, StringSplitOptions.None).Length);
            File.Delete(first);
            File.Delete(second);
        }

        [Fact]
        public void MemoryStreamSeeksBackFromTheEnd()
        {
            // Created with a null first argument and a length of 10; seeking 4 back from the end
            // gives 10 - 4 = 6.
            var stream = (LxiMemoryStream)Activator.CreateInstance(typeof(LxiMemoryStream), null, 10L);
            Assert.Equal(6L, stream.Seek(-4, SeekOrigin.End));
        }

        [Fact]
        public void HttpsLinkTargetIsLookedUpAsAWebService()
        {
            int port = 20000 + new Random().Next(12000);
            string url = "https://127.0.0.1:" + port + "/link";
            var manager = new MManager(CommunicationManager.CreateWithFixedId("httpsLink"));
            try
            {
                // The https url is expected in the private client config under kfJsonSvrUrl, which
                // the test reads by reflection.
                manager.StartServer("httpsLink", port, url);
                var config = (ArgMap)typeof(MManager).GetField("m_clientConfig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                Assert.Equal(url, config.GetString("kfJsonSvrUrl"));
            }
            finally
            {
                manager.StopServer();
                manager.Dispose();
            }
        }

        [Fact]
        public void LinkLookupEndsWhenTheServiceAdvertisesNoServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // A free port for a small HTTP service that answers every request with a JSON object
            // naming only mLinkUser and no server.
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/link";
            probe.Stop();
            var web = new HttpListener();
            web.Prefixes.Add(url + "/");
            web.Start();
            // A background thread, so it does not keep the test process alive; its loop ends
            // through the catch below.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = web.GetContext();
                        byte[] reply = Encoding.UTF8.GetBytes("{\"mLinkUser\":\"guest\"}");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();

            var manager = new MManager(CommunicationManager.CreateWithFixedId("linkLookup"));
            // The config is set by reflection so the lookup points at the local service without
            // calling StartServer.
            typeof(MManager).GetField("m_clientConfig", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, new ArgMap { { "kfJsonSvrUrl", url } });
            try
            {
                // Run on another task, so a lookup that keeps retrying fails the 10-second wait
                // instead of hanging the test; the expected result is null.
                var lookup = Task.Run(() => ((ICommunicationClientMonitorNotifier)manager).GetCommunicationIO(new ArgMap()));
                Assert.True(lookup.Wait(10000), "the lookup kept asking the service");
                Assert.Null(lookup.Result);
            }
            finally
            {
                web.Stop();
                manager.Dispose();
            }
        }
    }
}
