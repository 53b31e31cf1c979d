/*
 * Starts a real web socket server on a free loopback port for each test, maps the /calc path to a
 * singleton CalcHandler, and drives it with ClientWebSocket clients that send JSON invocation
 * messages. xUnit builds a new class instance per test, so each test gets its own server, which
 * Dispose stops. Connect, Send, Receive and Call all share one cancellation token, so every socket
 * operation in a test gives up once 20 seconds have passed since construction.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.Common;
using Connectivity.Communication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConnectivityCommunication.Tests
{
    /// <summary>
    /// Its public Add is what the tests call by name; a name such as Missing matches no method on
    /// it.
    /// </summary>
    public class CalcHandler : MethodInvokeWebSocketHandler
    {
        public CalcHandler(WebSocketConnectionManager manager, Connectivity.Communication.ILoggerFactory factory) : base(manager, factory)
        {
        }

        public async Task<int> Add(int a, int b)
        {
            // Yielding makes Add return an unfinished task, so the result comes back through a
            // continuation, for example 2 and 3 give 5.
            await Task.Yield();
            return a + b;
        }
    }

    public class WebSocketServerTests : IDisposable
    {
        private readonly CancellationTokenSource mTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        private readonly WebSocketServer mServer;
        private readonly Uri mUri;

        public WebSocketServerTests()
        {
            // Binding port 0 lets the operating system pick a free port, and stopping the probe
            // right away leaves that port for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            mUri = new Uri($"ws://127.0.0.1:{port}/calc");
            mServer = new WebSocketServer(new[] { $"http://127.0.0.1:{port}" });
            mServer.UseService(s => s.AddSingleton<CalcHandler, CalcHandler>())
                   .Configure(app => app.MapWebSocketManager("/calc", app.ApplicationServices.GetService<CalcHandler>()));
            // Blocks until the server has started, so the first Connect in a test does not race
            // the start-up.
            mServer.StartAsync().Wait();
        }

        public void Dispose()
        {
            mServer.StopAsync().Wait();
        }

        private async Task<ClientWebSocket> Connect()
        {
            var client = new ClientWebSocket();
            await client.ConnectAsync(mUri, mTimeout.Token);
            return client;
        }

        private Task Send(ClientWebSocket client, string text)
        {
            return client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, mTimeout.Token);
        }

        private async Task<string> Receive(ClientWebSocket client)
        {
            // Reads a single frame of at most 4096 bytes, enough for the short JSON replies; a
            // Close frame becomes null, which the unknown-method test asserts.
            var buffer = new byte[4096];
            var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), mTimeout.Token);
            return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        private async Task<JObject> Call(ClientWebSocket client, string id, string method, params object[] args)
        {
            // For Add with 2 and 3, this sends {MethodName:"Add", InvocationId:"call-1",
            // Arguments:[2,3]} as one text frame.
            await Send(client, new JObject { ["MethodName"] = method, ["InvocationId"] = id, ["Arguments"] = new JArray(args) }.ToString());
            return JObject.Parse(await Receive(client));
        }

        [Fact]
        public async Task HandlerMethodCalledByClientReturnsItsResult()
        {
            using (var client = await Connect())
            {
                var reply = await Call(client, "call-1", "Add", 2, 3);
                Assert.Equal("call-1", (string)reply["InvocationId"]);
                Assert.Equal(5, (int)reply["Result"]);
                Assert.Equal("Add", mServer.Properties["LastInvokedMethod"]);
            }
        }

        [Fact]
        public async Task PublishReachesEveryConnectedSocketOfThePathOrOfAllHandlers()
        {
            using (var first = await Connect())
            using (var second = await Connect())
            {
                // Each socket makes one call first, so both are known to be served before the
                // publish goes out.
                await Call(first, "1", "Add", 1, 1);
                await Call(second, "2", "Add", 1, 1);

                // The first publish targets only sockets on /calc and the second targets every
                // handler, so each client reads them in that order.
                await mServer.Publish("/calc", new { Topic = "changed" });
                Assert.Equal("changed", (string)JObject.Parse(await Receive(first))["Topic"]);
                Assert.Equal("changed", (string)JObject.Parse(await Receive(second))["Topic"]);

                await mServer.Publish(new { Topic = "all" });
                Assert.Equal("all", (string)JObject.Parse(await Receive(first))["Topic"]);
                Assert.Equal("all", (string)JObject.Parse(await Receive(second))["Topic"]);
            }
        }

        [Fact]
        public async Task UnknownMethodClosesThatSocketAndTheServerKeepsServing()
        {
            using (var bad = await Connect())
            {
                await Send(bad, new JObject { ["MethodName"] = "Missing", ["InvocationId"] = "x", ["Arguments"] = new JArray() }.ToString());
                Assert.Null(await Receive(bad));
            }
            // A new connection still gets 3 + 4 = 7, showing that the failure stayed with the one
            // closed socket.
            using (var good = await Connect())
            {
                Assert.Equal(7, (int)(await Call(good, "y", "Add", 3, 4))["Result"]);
            }
        }
    }
}
