/*
 * Base for socket handlers: it registers sockets with the connection manager on connect, removes
 * and closes them on disconnect, and sends text with retries. Every send on one handler, to any
 * socket, passes through a single semaphore, so at most one SendTextAsync runs at a time per
 * handler. Subclasses supply ReceiveAsync, which the middleware calls once per whole text message.
 * Log prefixes each line with a handler label and writes through a logger named after the runtime
 * type.
 */
using System;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Connectivity.Common;

namespace Connectivity.Communication
{
    using System.Collections.Concurrent;
    using System.Threading;

    public abstract class WebSocketHandler
    {
        public WebSocketHandler(WebSocketConnectionManager webSocketConnectionManager, ILoggerFactory factory)
        {
            if (webSocketConnectionManager == null)
            {
                throw new ArgumentNullException(nameof(webSocketConnectionManager));
            }

            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            this.ConnectionManager = webSocketConnectionManager;
            this.mLoggerFactory = factory;
            // GetType().Name gives the concrete subclass name, so each handler type logs under its
            // own name.
            this.Logger = this.mLoggerFactory.CreateLogger(this.GetType().Name);
        }

        private readonly ILoggerFactory mLoggerFactory;

        /// <summary>
        /// Holds only the most recently connected socket; Disconnect acts on that one alone even
        /// when the manager has several.
        /// </summary>
        private WebSocket mSocket;

        readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Maximum number of send attempts for one message.
        /// </summary>
        public int RetryTimes { get; set; } = 10;

        /// <summary>
        /// Pause in milliseconds after a failed attempt; with the defaults, a send that keeps
        /// failing spends 10 × 1000 = 10,000 ms in delays.
        /// </summary>
        public int RetryDelay { get; set; } = 1000;

        protected WebSocketConnectionManager ConnectionManager { get; set; }

        protected ILogger Logger { get; }

        public virtual Task OnConnected(WebSocket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException(nameof(socket));
            }
            var socketId = this.ConnectionManager.AddSocket(socket);
            this.Log($"Socket '{socketId}' connected.");
            this.mSocket = socket;
            return Task.CompletedTask;
        }

        public virtual async Task OnDisconnected(WebSocket socket)
        {
            try
            {
                // Errors from removing or closing are logged and swallowed, so the receive loop
                // that calls this can finish.
                var socketId = await this.ConnectionManager.RemoveSocket(socket);
                this.Log($"Socket '{socketId}' disconnected.");
            }
            catch (Exception ex)
            {
                this.Log($"Socket Disconnected error: ${ex.Message}");
            }
        }

        public async Task Disconnect()
        {
            try
            {
                if (this.mSocket != null)
                {
                    await this.OnDisconnected(mSocket);
                }
            }
            catch (Exception ex)
            {
                this.Log($"Socket Disconnected error: ${ex.Message}");
            }
        }

        public async Task SendMessageAsync(WebSocket socket, string message)
        {

            // A socket not in the Open state returns at once, with no retry and no delay.
            if (!this.IsSocketValid(socket))
            {
                this.Log($"Socket state is not open, will do nothing. State: '{socket.State}'.");
                return;
            }

            this.Log($"Send message to client use socket {this.ConnectionManager.GetSocketId(socket)}.");
            this.Log($"Socket Ids: {this.ConnectionManager.GetSockets()}");
            this.Log(message);
            var attempt = 0;
            // Each pass takes the send lock, sends and exits; a throw waits RetryDelay, logs the
            // attempt index counted from zero, and tries again until RetryTimes passes have run.
            do
            {
                try
                {
                    await this.TryAddLock();

                    // The state is checked again under the lock because it may change while
                    // waiting; if the socket has left Open, the loop exits without sending.
                    if (this.IsSocketValid(socket))
                    {
                        await socket.SendTextAsync(message);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    await Task.Delay(this.RetryDelay);

                    var msg = $"WebSocket: State {socket.State} Get exception when sending data, tried {attempt} times.";
                    if (this.Logger != null)
                    {
                        this.Logger.Log(msg);
                        this.Logger.Log(ex.GetExceptionDetail());
                    }
                    else
                    {
                        Console.Write(msg);
                        Console.WriteLine(ex.GetExceptionDetail());
                    }
                }
                finally
                {
                    // Runs after success, break and failure alike, so the next attempt or caller
                    // can take the lock.
                    this.TryReleaseLock();
                    attempt++;
                }
            } while (attempt < this.RetryTimes);
        }

        public async Task SendMessageAsync(string socketId, string message)
        {
            var socket = this.ConnectionManager.GetSocketById(socketId);
            if (socket == null)
            {
                // An unknown id is logged and ignored instead of throwing.
                this.Log($"Socket was not found with id: '{socketId}'.");
                return;
            }
            await this.SendMessageAsync(socket, message);
        }

        public async Task SendMessageExceptAsync(string socketId, string message)
        {
            foreach (var socket in this.ConnectionManager.Except(socketId))
            {
                // Only open sockets are tried, so closed ones add no retry delays; sends run one
                // after another, not in parallel.
                if (socket.Value.State == WebSocketState.Open)
                {
                    await this.SendMessageAsync(socket.Value, message);
                }
            }
        }

        public async Task SendMessageToAllAsync(string message)
        {
            foreach (var socket in this.ConnectionManager.All())
            {
                if (socket.Value.State == WebSocketState.Open)
                {
                    await this.SendMessageAsync(socket.Value, message);
                }
            }
        }

        protected void Log(string message)
        {
            // With no logger nothing is written.
            this.Logger?.Log($"WebSocketHandler: {message}");
        }

        #region Lockers

        protected async Task TryAddLock()
        {
            await this.mSendLock.WaitAsync();
            this.Log($"WebSocket Send locker is locked, count: {this.mSendLock.CurrentCount}");
        }

        protected void TryReleaseLock()
        {
            // Same guard as the receive lock: release only while held, so the count never passes
            // 1.
            if (this.mSendLock.CurrentCount < 1)
            {
                this.mSendLock.Release();
                this.Log($"WebSocket Send locker is released, count: {this.mSendLock.CurrentCount}");
            }
        }
        #endregion

        public abstract Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer);

        private bool IsSocketValid(WebSocket socket)
        {
            // Returns true only when the state is Open.
            if (socket.State != WebSocketState.Open
                || socket.State == WebSocketState.Aborted
                || socket.State == WebSocketState.Closed
                || socket.State == WebSocketState.CloseSent
                || socket.State == WebSocketState.CloseReceived)
            {
                return false;
            }

            return true;
        }
    }
}
