/*
 * Abstracts checking a request for a WebSocket upgrade and accepting it, optionally with a chosen
 * subprotocol.
 */
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public abstract class WebSocketManager
    {
        public abstract bool IsWebSocketRequest { get; }
        public abstract IList<string> WebSocketRequestedProtocols { get; }
        /// <summary>
        /// Forwards null, so no subprotocol is chosen.
        /// </summary>
        public virtual Task<WebSocket> AcceptWebSocketAsync() => AcceptWebSocketAsync(null);
        public abstract Task<WebSocket> AcceptWebSocketAsync(string subProtocol);
    }
}
