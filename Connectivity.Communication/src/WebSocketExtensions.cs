/*
 * Sends a string as one UTF-8 text message.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public static class WebSocketExtensions
    {
        public static Task SendTextAsync(this WebSocket socket, string message)
        {
            // A null message is sent as an empty text message.
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            // endOfMessage is true, so the string goes out as one complete message. The send
            // cannot be cancelled.
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }
}
