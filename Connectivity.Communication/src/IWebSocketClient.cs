/*
 * Contract for a WebSocket client that is started and stopped, sends invocation messages and
 * awaits their results, and keeps subscriptions for pushed messages keyed by name.
 */
using Connectivity.Serialization;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public interface IWebSocketClient
    {
        WebSocketClientOptions Options { get;  }

        IDictionary<string, ISubscriptionDescriptor> Subscriptions { get; }

        Task StartAsync(CancellationToken token = default(CancellationToken));

        Task StopAsync(CancellationToken token = default(CancellationToken));

        Task<object> InvokeAsync(InvocationMessage payload, CancellationToken token = default(CancellationToken));

        /// <summary>
        /// Returns the client so that subscribe calls can be chained.
        /// </summary>
        IWebSocketClient Subscribe(ISubscriptionDescriptor descriptor);
    }
}
