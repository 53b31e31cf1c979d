/*
 * A WebSocket handler whose messages are JSON; text that is not valid JSON for the wanted type is
 * logged and read as null.
 */
using Connectivity.Serialization;

namespace Connectivity.Communication
{
    public abstract class JsonWebSocketHandler : WebSocketHandler
    {
        protected JsonWebSocketHandler(WebSocketConnectionManager webSocketConnectionManager, ILoggerFactory factory) : base(webSocketConnectionManager, factory)
        {
        }

        protected T Deserialize<T>(string message) where T : class
        {
            if (JsonMessageSerializer.TryDeserialize<T>(message, out var value, out var error))
            {
                return value;
            }
            this.Log($"Message is not a {typeof(T).Name}: {error}");
            return null;
        }
    }
}
