/*
 * Contract for a disposable WebSocket server that collects service-registration and
 * pipeline-configuration callbacks, exposes the resulting services and shared properties, and
 * publishes values to clients by path once started.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.Common;

namespace Connectivity.Communication
{
    public interface IWebSocketServer : IDisposable
    {
        WebSocketServerOptions Options { get; }

        IServiceCollection Services { get; }

        IServiceProvider ServiceProvider { get; }

        IDictionary<string, object> Properties { get; }

        IReadOnlyList<Action<IApplicationBuilder>> ConfigureActions { get; }

        IReadOnlyList<Action<IServiceCollection>> ConfigureServiceActions { get; }

        /// <summary>
        /// Both registration methods return the server so that calls can be chained.
        /// </summary>
        IWebSocketServer UseService(Action<IServiceCollection> action);

        IWebSocketServer Configure(Action<IApplicationBuilder> action);

        Task StartAsync(CancellationToken cancellationToken = default(CancellationToken));

        Task StopAsync(CancellationToken cancellationToken = default(CancellationToken));

        Task Publish(string path, object value);
    }
}
