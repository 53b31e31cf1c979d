/*
 * Accepts a WebSocket upgrade, registers the socket with the handler, then reads messages until
 * the socket leaves the Open state. Frames are gathered into one byte array per message, so the
 * handler always gets whole messages: text goes to ReceiveAsync, a close message to
 * OnDisconnected. Any exception while receiving or handling disconnects the socket and ends the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public class WebSocketManagerMiddleware
    {
        /// <summary>
        /// 512 KiB, 524,288 bytes, per read; longer messages take several reads that are joined.
        /// </summary>
        private const int BufferSize = 1024 * 512;

        public WebSocketManagerMiddleware(RequestDelegate next, WebSocketHandler webSocketHandler)
        {
            this.mNext = next;
            this.WebSocketHandler = webSocketHandler;
        }

        private readonly RequestDelegate mNext;

        private WebSocketHandler WebSocketHandler { get; set; }

        public async Task Invoke(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
                await this.WebSocketHandler.OnConnected(socket);

                await this.Receive(socket, async (result, buffer) =>
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        await this.WebSocketHandler.ReceiveAsync(socket, result, buffer);
                        return;
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // OnDisconnected closes the socket, so its state leaves Open and the loop
                        // ends.
                        await this.WebSocketHandler.OnDisconnected(socket);
                        return;
                    }
                });
                return;
            }
        }

        private async Task Receive(WebSocket socket, Func<WebSocketReceiveResult, byte[], Task> handleMessage)
        {
            // One buffer serves every read on this connection; each read's bytes are copied out
            // before the next read overwrites it.
            var buffer = new byte[BufferSize];

            while (socket.State == WebSocketState.Open)
            {
                try
                {
                    var bytes = new List<byte>();
                    WebSocketReceiveResult result = null;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default);
                        for (var i = 0; i < result.Count; i++)
                        {
                            bytes.Add(buffer[i]);
                        }

                    } while (result != null && !result.EndOfMessage);

                    // result is the last frame's result, so its MessageType decides how the whole
                    // message is handled; binary messages match neither branch and are dropped.
                    await handleMessage(result, bytes.ToArray());

                    bytes.Clear();
                }
                catch (Exception e)
                {
                    await this.WebSocketHandler.OnDisconnected(socket);
                    return;
                }
            }
        }
    }
}
