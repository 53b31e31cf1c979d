/*
 * Keeps the live sockets keyed by a new GUID string assigned when each is added. Lookups by id or
 * by socket scan the dictionary linearly, and removal finds the id from the socket, drops the
 * entry, then closes the socket with a normal-closure status. The parameterless constructor ties
 * the manager to WebSocketServer.Empty, so Server is not null on that path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public class WebSocketConnectionManager
    {
        private ConcurrentDictionary<string, WebSocket> mSockets = new ConcurrentDictionary<string, WebSocket>();

        public WebSocketConnectionManager(IWebSocketServer server)
        {
            this.Server = server;
        }

        public WebSocketConnectionManager() : this(WebSocketServer.Empty)
        {
        }

        public IWebSocketServer Server { get; }

        public WebSocket GetSocketById(string id)
        {
            return this.mSockets.FirstOrDefault(p => p.Key == id).Value;
        }

        public IEnumerable<KeyValuePair<string, WebSocket>> Except(string id)
        {
            // Lazy: the filter is applied to the dictionary each time the result is enumerated.
            return this.mSockets.Where(x => x.Key != id);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers see later additions and removals and
        /// can change the entries.
        /// </summary>
        public ConcurrentDictionary<string, WebSocket> All()
        {
            return this.mSockets;
        }

        public string GetSocketId(WebSocket socket)
        {
            // Yields null when the socket is not registered.
            return this.mSockets.FirstOrDefault(p => p.Value == socket).Key;
        }

        public  string AddSocket(WebSocket socket)
        {
            var connId = CreateConnectionId();
            this.mSockets.TryAdd(connId, socket);
            return connId;
        }

        public async Task<string> RemoveSocket(WebSocket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException(nameof(socket));
            }

            var id = this.GetSocketId(socket);

            // For an unregistered socket the id is null, so TryRemove throws ArgumentNullException
            // before the close runs; OnDisconnected catches and logs it.
            this.mSockets.TryRemove(id,out var value);

            await socket.CloseAsync(closeStatus: WebSocketCloseStatus.NormalClosure, statusDescription: "Closed by the WebSocketManager", cancellationToken: CancellationToken.None);

            return id;
        }

        public async Task RemoveSocket(string id)
        {
            if (this.mSockets.TryGetValue(id, out var socket))
            {
                await this.RemoveSocket(socket);
            }
        }

        public string GetSockets()
        {
            return string.Join(",", this.mSockets.Keys.Select(x => x));
        }

        #region Helpers

        private string CreateConnectionId()
        {
            return Guid.NewGuid().ToString();
        }

        #endregion
    }
}
