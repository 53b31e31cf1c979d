/*
 * Hosts the WebSocket endpoints on a web host built in StartAsync. Callers queue service and
 * pipeline actions with UseService and Configure before starting; the host runs them after its own
 * registrations of the options, this server and the handler store, and after enabling WebSockets.
 * ServiceProvider is set only in the host's configure step, so Publish relies on StartAsync having
 * run. Publish serializes a value to JSON once and sends it to every open socket of one handler,
 * or of all handlers when the path is empty.
 */
using Connectivity.Common;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public class WebSocketServer : IWebSocketServer, IDisposable
    {
        #region Private Funcions

        /// <summary>
        /// Null until StartAsync builds it; StopAsync treats null as nothing to stop.
        /// </summary>
        private IWebHost mWebHost;

        /// <summary>
        /// Created on first use by Log from Options.LoggerFactory.
        /// </summary>
        private ILogger mLogger;

        private List<Action<Connectivity.Common.IServiceCollection>> mConfigureServiceActions = new List<Action<Connectivity.Common.IServiceCollection>>();

        private List<Action<IApplicationBuilder>> mConfigureActions = new List<Action<IApplicationBuilder>>();


        private void Configure(IApplicationBuilder builder)
        {
            // WebSockets are enabled before any caller action, so middleware added by those
            // actions can accept upgrades.
            builder.UseWebSockets();

            foreach (var item in this.mConfigureActions)
            {
                item(builder);
            }
        }

        private void ConfigureServices(Connectivity.Common.IServiceCollection services)
        {
            // Built-in registrations come first; caller actions run after them in the order they
            // were added.
            services.AddSingleton(typeof(WebSocketServerOptions), this.Options);
            services.AddSingleton(typeof(IWebSocketServer), this);

            services.AddSingleton<IWebSocketHandlerStore, WebSocketHandlerStore>();
            services.AddWebSocketManager();

            foreach (var item in this.mConfigureServiceActions)
            {
               item(services);
            }

        }

        private void Log(string message)
        {
            // If the factory delegate is null, logging stays off; if it returns null, it is called
            // again on each later Log.
            if (this.mLogger == null && this.Options.LoggerFactory != null)
            {
                var factory = this.Options.LoggerFactory();
                this.mLogger = factory != null ? factory.CreateLogger("WebSocketServer") : null;
            }
            this.mLogger?.Log(message);
        }
        #endregion

        #region public Methods

        public WebSocketServer(WebSocketServerOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            this.Options = options;

        }

        /// <summary>
        /// The other options keep their defaults, such as EnableCors true and LogMessages false.
        /// </summary>
        public WebSocketServer(string[] serverUrls) : this(new WebSocketServerOptions { ServerUrls = serverUrls })
        {
            
        }

        public WebSocketServerOptions Options { get; }

        /// <summary>
        /// Shared values; the method-invoking handler writes LastInvokedMethod here.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public Connectivity.Common.IServiceCollection Services { get; private set; }

        public IServiceProvider ServiceProvider { get; private set; }

        public IReadOnlyList<Action<IApplicationBuilder>> ConfigureActions => this.mConfigureActions.AsReadOnly();

        public IReadOnlyList<Action<Connectivity.Common.IServiceCollection>> ConfigureServiceActions => this.mConfigureServiceActions.AsReadOnly();

        public IWebSocketServer UseService(Action<Connectivity.Common.IServiceCollection> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Actions are applied while StartAsync builds the host, so one added later does not
            // change a host already built.
            this.mConfigureServiceActions.Add(action);
            return this;
        }

        public IWebSocketServer Configure(Action<IApplicationBuilder> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            this.mConfigureActions.Add(action);
            return this;
        }


        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            this.Log("Create web host server for WebSocket communication.");
            // Each call builds a new host and replaces mWebHost.
            this.mWebHost = WebHost.CreateDefaultBuilder().
                ConfigureServices((services) =>
                {
                    this.Log("Configuring web server services.");
                    this.Services = services;

                    this.ConfigureServices(services);

                    this.Log("Services of web server were configured.");
                }).
                Configure(builder =>
                {
                    // The only place ServiceProvider is assigned; Publish reads the handler store
                    // from it.
                    this.ServiceProvider = builder.ApplicationServices;
                    this.Log("Config web server for WebSocket communication.");

                    this.Configure(builder);
                    this.Log("WebSocket host server is configured.");
                })
                .UseUrls(this.Options.ServerUrls)
                .Build();

            this.Log("Web host server is created. ");

            return this.mWebHost.StartAsync(cancellationToken);
        }


        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (this.mWebHost == null)
            {
                return Task.CompletedTask;
            }
            this.Log("Stop WebSocket host server.");
            return this.mWebHost.StopAsync(cancellationToken);
        }

        public void Dispose()
        {
            // Blocks the calling thread until the host stops, then disposes the host if it
            // implements IDisposable.
            this.StopAsync().GetAwaiter().GetResult();
            (this.mWebHost as IDisposable)?.Dispose();
        }


        public async Task Publish(string path, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Requires StartAsync to have run, since ServiceProvider is null until then.
            var store = this.ServiceProvider.GetService<IWebSocketHandlerStore>();
            var message = value.ToJson();
            if (string.IsNullOrEmpty(path))
            {
                // Handlers are served one after another, each finishing its sockets before the
                // next.
                foreach (var handle in store.Handlers)
                {
                    await handle.SendMessageToAllAsync(message);
                }
            }
            else
            {
                var handler = store.Get(path);
                if (handler != null)
                {
                    await handler.SendMessageToAllAsync(message);
                }
                else
                {
                    // An unknown path only writes to the console; no exception is raised.
                    Console.WriteLine("No handler found from socket store");
                }
            }
        }

        #endregion

        /// <summary>
        /// A server with no URLs, giving the parameterless connection manager a non-null Server.
        /// </summary>
        public static IWebSocketServer Empty { get; } = new WebSocketServer(new string[] { });
    }

}
