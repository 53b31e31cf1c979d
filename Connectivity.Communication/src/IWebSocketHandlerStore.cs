/*
 * Contract for a registry that maps paths to WebSocket handlers, with lookup by path and removal
 * either by path or by handler instance.
 */
using Connectivity.Serialization;
using System.Collections.Generic;

namespace Connectivity.Communication
{
    public interface IWebSocketHandlerStore
    {
        IEnumerable<WebSocketHandler> Handlers { get; }

        void Add(string path, WebSocketHandler handler);

        void Remove(string path);

        void Remove(WebSocketHandler handler);

        WebSocketHandler Get(string path);
    }
}
