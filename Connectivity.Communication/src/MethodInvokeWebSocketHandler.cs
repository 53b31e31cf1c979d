/*
 * Turns each text message from a socket into a method call and replies with its result.
 * ReceiveAsync decodes the bytes as UTF-8 JSON into an InvocationMessage, builds a
 * MethodInvokeContext, records the method name in the server's Properties, runs it through Invoker
 * and sends back a CompleteMessage with the same InvocationId. A receive semaphore makes these
 * invocations run one at a time per handler, because InvokeContext is a single shared property
 * that each call overwrites.
 */
using Connectivity.Common;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public class MethodInvokeWebSocketHandler : JsonWebSocketHandler
    {
        public MethodInvokeWebSocketHandler(WebSocketConnectionManager webSocketConnectionManager, ILoggerFactory factory) : base(webSocketConnectionManager, factory)
        {
            // The invoker is bound to this instance and to its runtime type, so a derived handler
            // is passed as the subclass.
            this.Invoker = new ReflectionMethodInvoker(this, this.GetType());
        }

        /// <summary>
        /// Allows one holder at a time, so a message from another socket cannot replace
        /// InvokeContext while a call is still running.
        /// </summary>
        readonly SemaphoreSlim mReceiveLock = new SemaphoreSlim(1, 1);

        public IMethodInvoker Invoker { get; set; }

        public MethodInvokeContext InvokeContext { get; set; }

        #region websocket method implements

        public override async Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            // The middleware passes an array holding exactly one whole message, so decoding the
            // full buffer reads no leftover bytes.
            var msg = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            var message = this.Deserialize<InvocationMessage>(msg);
           
            // Messages that deserialize to null are dropped with no reply.
            if (message != null)
            {
                try
                {
                    await this.TryAddLockReceive();
                    this.InvokeContext = new MethodInvokeContext { MethodName = message.MethodName, InvocationId = message.InvocationId, Arguments = message.Arguments, Socket = socket, Server = this.ConnectionManager.Server };
                    this.Log($"Invoking handler method: {this.InvokeContext.MethodName}");

                    if (this.ConnectionManager.Server != null)
                    {
                        this.ConnectionManager.Server.Properties["LastInvokedMethod"] = message.MethodName;
                    }
                    // If the invoker throws, no reply is sent; the finally still releases the lock
                    // and the exception reaches the middleware's receive loop, which disconnects
                    // this socket.
                    var returnValue = await this.Invoker.Invoke(this.InvokeContext);
                    // The reply goes only to the calling socket and is matched to the call by
                    // InvocationId.
                    await this.SendMessageAsync(socket, this.GenerateCompleteMessage(this.InvokeContext, returnValue).ToJson());
                    
                }
                finally
                {
                    this.TryReleaseLockReceive();
                }
            }
        }

        protected CompleteMessage GenerateCompleteMessage(MethodInvokeContext context, object result)
        {
            return new CompleteMessage { InvocationId = context.InvocationId, Result = result };
        }

        /// <summary>
        /// Copies the context's name, arguments and id back into an outgoing call message.
        /// </summary>
        protected InvocationMessage GenerateInvokeMessage(MethodInvokeContext context)
        {
            return new InvocationMessage { MethodName = context.MethodName, Arguments = context.Arguments, InvocationId = context.InvocationId };
        }

        #endregion

        #region Lockers

        protected async Task TryAddLockReceive()
        {
            await this.mReceiveLock.WaitAsync();
            this.Log($"WebSocketHandler receive locker is locked, count: {this.mReceiveLock.CurrentCount}");
        }

        protected void TryReleaseLockReceive()
        {
            // Releasing only while the count is below 1 keeps the semaphore at its maximum of 1,
            // since exceeding it makes Release throw SemaphoreFullException.
            if (this.mReceiveLock.CurrentCount < 1)
            {
                this.mReceiveLock.Release();
                this.Log($"WebSocketHandler receive locker is released, count: {this.mReceiveLock.CurrentCount}");
            }
        }

        #endregion
    }

   
}
