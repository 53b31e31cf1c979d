/*
 * Maps request paths to handlers, compared ordinally, so paths are case-sensitive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Connectivity.Communication
{
    public class WebSocketHandlerStore : IWebSocketHandlerStore
    {
        private readonly ConcurrentDictionary<string, WebSocketHandler> mHandlers = new ConcurrentDictionary<string, WebSocketHandler>(StringComparer.Ordinal);


        public IEnumerable<WebSocketHandler> Handlers => this.mHandlers.Values;

        public void Add(string path, WebSocketHandler handler)
        {
            // TryAdd keeps the first handler for a path; a second Add with the same path is
            // ignored.
            this.mHandlers.TryAdd(path, handler);
        }

        public void Remove(string path)
        {
            // Guards against the null key that Remove(handler) yields for an unknown handler,
            // since ConcurrentDictionary rejects null keys.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            this.mHandlers.TryRemove(path, out var handler);
        }

        public void Remove(WebSocketHandler handler)
        {
            // Linear scan matching by reference; only the first path found for the handler is
            // removed.
            var key = this.mHandlers.FirstOrDefault(x => x.Value == handler).Key;
            this.Remove(key);

        }

        public WebSocketHandler Get(string path)
        {
            this.mHandlers.TryGetValue(path, out var handler);
            return handler;
        }
    }
}
