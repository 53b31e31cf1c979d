/*
 * Accepts a WebSocket on the connection of a DefaultWebHost request: answers the HTTP upgrade
 * handshake (RFC 6455) itself and runs the WebSocket protocol over the same stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    internal class HandshakeWebSocketManager : WebSocketManager
    {
        /// <summary>
        /// RFC 6455 fixes this GUID. It is appended to the client's key to form the accept value.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly HttpContext mContext;

        public HandshakeWebSocketManager(HttpContext context)
        {
            this.mContext = context;
        }

        /// <summary>
        /// The request must be a GET, its Upgrade header must equal "websocket" ignoring case, and
        /// Sec-WebSocket-Key must be non-empty after trimming.
        /// </summary>
        public override bool IsWebSocketRequest =>
            string.Equals(this.mContext.Method, "GET", StringComparison.OrdinalIgnoreCase)
            && this.Header("Upgrade").Equals("websocket", StringComparison.OrdinalIgnoreCase)
            && this.Header("Sec-WebSocket-Key").Length > 0;

        /// <summary>
        /// "chat, json" gives ["chat", "json"]. A missing header gives an empty list.
        /// </summary>
        public override IList<string> WebSocketRequestedProtocols =>
            this.Header("Sec-WebSocket-Protocol").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();

        public override async Task<WebSocket> AcceptWebSocketAsync(string subProtocol)
        {
            // The exception is thrown before anything is written, so the host can still answer
            // 404.
            if (!this.IsWebSocketRequest)
            {
                throw new InvalidOperationException("Not a WebSocket request.");
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                // Sec-WebSocket-Accept is the Base64 of the SHA-1 of the client's key followed by
                // the GUID. This is how RFC 6455 has the server prove it read the key.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(this.Header("Sec-WebSocket-Key") + AcceptGuid)));
            }
            // The protocol header is written only for a non-null subProtocol. The final "\r\n"
            // adds the blank line that ends the response head.
            var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n"
                + (subProtocol != null ? "Sec-WebSocket-Protocol: " + subProtocol + "\r\n" : string.Empty) + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(response);
            await this.mContext.Stream.WriteAsync(bytes, 0, bytes.Length);
            // Upgraded is set only after the 101 response is written, which stops DefaultWebHost
            // from sending its 404.
            this.mContext.Upgraded = true;
            // true creates the server side of the protocol over the same stream. A keep-alive ping
            // is sent every two minutes.
            return WebSocketProtocol.CreateFromStream(this.mContext.Stream, true, subProtocol, TimeSpan.FromMinutes(2));
        }

        private string Header(string name)
        {
            // A missing header gives an empty string, so callers can use Equals, Length and Split
            // without null checks.
            return this.mContext.Headers.TryGetValue(name, out var value) ? value.Trim() : string.Empty;
        }
    }
}
