/*
 * Shortcuts over IWebSocketServer.Publish; with WebSocketServer, the empty path sends to every
 * registered handler, and PublishMessage targets the handler at one path.
 */
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public static class ServerExtensions
    {
        public static Task Publish(this IWebSocketServer server, object value)
        {
            return server.Publish(string.Empty, value);
        }

        public static Task PublishMessage(this IWebSocketServer server, string path, InvocationMessage message)
        {
            return server.Publish(path, message);
        }
    }
}
