/*
 * The host DefaultWebHostBuilder builds: a TcpListener per URL (http://host:port; "*" and "+"
 * mean every address) that reads each request's head, runs the pipeline on it and answers 404
 * when no middleware switched the connection to a WebSocket. A WebSocket connection stays open
 * until the pipeline returns. Stop closes the listeners and every open connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    internal class DefaultWebHost : IWebHost
    {
        /// <summary>
        /// This caps the request head at 65536 characters. ReadHead gives up past that, and the
        /// connection closes without an answer.
        /// </summary>
        private const int MaxHeadLength = 64 * 1024;

        private readonly RequestDelegate mApplication;

        private readonly IEnumerable<string> mUrls;

        private readonly List<TcpListener> mListeners = new List<TcpListener>();

        /// <summary>
        /// This is used as a concurrent set of open connections; the bool value is never read.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> mClients = new ConcurrentDictionary<TcpClient, bool>();

        public DefaultWebHost(IServiceProvider services, RequestDelegate application, IEnumerable<string> urls)
        {
            this.ApplicationServices = services;
            this.mApplication = application;
            // When urls is null, StartAsync opens no listener.
            this.mUrls = urls ?? Enumerable.Empty<string>();
        }

        public IServiceProvider ApplicationServices { get; }

        public void Start()
        {
            this.StartAsync().GetAwaiter().GetResult();
        }

        public Task StartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            foreach (var url in this.mUrls)
            {
                var uri = new Uri(url.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"));
                var listener = new TcpListener(Resolve(uri.Host), uri.Port);
                listener.Start();
                this.mListeners.Add(listener);
                // The accept loop runs in the background, so StartAsync completes at once. If
                // listener.Start throws, the URLs after it are not started, and the listeners
                // already started stay in mListeners.
                Task.Run(() => this.AcceptLoop(listener));
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            foreach (var listener in this.mListeners)
            {
                listener.Stop();
            }
            // Clearing the list means a later StopAsync, such as the one in Dispose after Stop,
            // does not stop the same listeners again.
            this.mListeners.Clear();
            // Closing a client makes the pending read or write in its Serve fail. Serve catches
            // that failure and removes the client in its finally block.
            foreach (var client in this.mClients.Keys)
            {
                client.Close();
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            this.StopAsync().GetAwaiter().GetResult();
        }

        private static IPAddress Resolve(string host)
        {
            // An IP literal is used as is. Otherwise the first IPv4 address from DNS is used, and
            // First throws if DNS returns none.
            return IPAddress.TryParse(host, out var address)
                ? address
                : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Once StopAsync stops the listener, this await throws one of the filtered
                    // exceptions and the loop ends.
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException || ex is InvalidOperationException)
                {
                    return;
                }
                // The task is not awaited, so a long-lived WebSocket connection does not hold up
                // further accepts.
                var _ = Task.Run(() => this.Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            // Registering the client lets StopAsync close it while it is being served.
            this.mClients.TryAdd(client, true);
            try
            {
                var stream = client.GetStream();
                var head = await ReadHead(stream);
                if (head == null)
                {
                    // A null head means the peer closed early or the head was too long. The
                    // connection is closed without writing anything.
                    return;
                }

                // lines[0] is the request line. For "GET /calc?x=1 HTTP/1.1", request becomes
                // ["GET", "/calc?x=1", "HTTP/1.1"].
                var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var request = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    // A line with no colon, or one that starts with a colon, is skipped. If a
                    // header name repeats, the last value wins.
                    if (colon > 0)
                    {
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }

                // The query string is dropped, so "/calc?x=1" gives the path "/calc". A request
                // line with only one token gets "/".
                var context = new HttpContext(request[0], request.Length > 1 ? request[1].Split('?')[0] : "/", headers, stream);
                // For an accepted WebSocket, the pipeline returns only when its handler is done
                // with the socket. The connection stays open until then.
                await this.mApplication(context);
                // Upgraded is set only after a 101 response was written. The 404 is therefore
                // never appended to a WebSocket handshake.
                if (!context.Upgraded)
                {
                    var notFound = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(notFound, 0, notFound.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // the connection went away; nothing to answer
            }
            finally
            {
                // This runs for every outcome, including after an upgrade. Closing the client ends
                // the connection.
                this.mClients.TryRemove(client, out var _);
                client.Close();
            }
        }

        /// <summary>Reads up to the empty line that ends the request head; null if the peer closes first.</summary>
        private static async Task<string> ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            // Reading one byte at a time takes nothing past the blank line. Whatever follows the
            // head, such as the first WebSocket frame, stays in the stream for the handler.
            var one = new byte[1];
            while (head.Length < MaxHeadLength)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                {
                    return null;
                }
                // Each byte becomes the char with the same code (0 to 255) and is not decoded as
                // UTF-8.
                head.Append((char)one[0]);
                // Checking for '\n' first avoids building a four-character string on every byte.
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                {
                    return head.ToString();
                }
            }
            // The head reached MaxHeadLength characters without a blank line.
            return null;
        }
    }
}
