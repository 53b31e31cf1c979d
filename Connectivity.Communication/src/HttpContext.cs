/*
 * One HTTP request taken by DefaultWebHost: its method, path and headers, the connection stream,
 * and the WebSocket upgrade that UseWebSockets puts in place.
 */
using System.Collections.Generic;
using System.IO;

namespace Connectivity.Communication
{
    public class HttpContext
    {
        internal HttpContext(string method, string path, IDictionary<string, string> headers, Stream stream)
        {
            this.Method = method;
            this.Path = path;
            this.Headers = headers;
            this.Stream = stream;
        }

        public string Method { get; }

        public PathString Path { get; set; }

        public IDictionary<string, string> Headers { get; }

        public WebSocketManager WebSockets { get; set; }

        internal Stream Stream { get; }

        /// <summary>Set once the connection was switched to a WebSocket.</summary>
        internal bool Upgraded { get; set; }
    }
}
