/*
 * Registers what WebSocket handlers are built from: a connection manager per handler (transient,
 * so each handler keeps and publishes to its own sockets) and the console logger factory that
 * follows WebSocketServerOptions.LogMessages.
 */
using Connectivity.Common;

namespace Connectivity.Communication
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddWebSocketManager(this IServiceCollection services)
        {
            services.AddTransient<WebSocketConnectionManager>();
            services.AddSingleton<ILoggerFactory, InternalLoggerFactory>();
            return services;
        }
    }
}
