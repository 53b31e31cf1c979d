/*
 * Messages of the WebSocket RPC: a client's call of a handler method, and the reply carrying the
 * call's id and the method's result.
 */
using System.Net.WebSockets;

namespace Connectivity.Communication
{
    public class InvocationMessage
    {
        public string MethodName { get; set; }

        public string InvocationId { get; set; }

        public object[] Arguments { get; set; }
    }

    public class CompleteMessage
    {
        public string InvocationId { get; set; }

        public object Result { get; set; }
    }

    /// <summary>One call being run: the message's fields plus the socket it came on and the server.</summary>
    public class MethodInvokeContext
    {
        public string MethodName { get; set; }

        public string InvocationId { get; set; }

        public object[] Arguments { get; set; }

        public WebSocket Socket { get; set; }

        public IWebSocketServer Server { get; set; }
    }

    /// <summary>Options of an IWebSocketClient (the contract has no implementation here).</summary>
    public class WebSocketClientOptions
    {
    }
}
