/*
 * Exposes the server as a named fabric service and hands each incoming service call to the
 * registered request handlers on a background dataflow block. Start builds the service from three
 * configuration values and fills its registration info. It also hooks the service callback to
 * HandleRequest, which wraps the call parameters in a request context and queues it. Stop detaches
 * that callback and closes the service, and Publish sends a response through the shared
 * communication manager. Initialize, Start and Stop log their failures instead of throwing, so
 * their async wrappers complete normally even when the work failed.
 */
using Connectivity.Common;
using ConnectionExpert.Framework.Internal;
using ConnectionExpert.Server.Components.Communication;
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Kingfisher communication server.
    /// </summary>
    public class KingfisherCommunicationServer : ICommunicationServer
    {
        /// <summary>
        /// Keys under which Start stores the version, description and manufacturer in the service
        /// registration info.
        /// </summary>
        private const string RI_VERSION = "rev";
        private const string RI_DESCRIPTION = "desc";
        private const string RI_MANUFACTURER = "mfg";

        private readonly IConfiguration mConfiguration;
        private readonly ILogger mLogger;
        /// <summary>
        /// Set by Start and cleared by a successful Stop, so null means no service is open.
        /// </summary>
        private MService mService;
        /// <summary>
        /// Queue of pending request contexts. The block runs the handler loop once for each posted
        /// context.
        /// </summary>
        private readonly ActionBlock<RequestContext> mTasks;

        /// <summary>
        /// Handlers are tried in the dictionary's enumeration order until one marks the context
        /// handled. Requests run concurrently, so a handler may be invoked from several threads at
        /// once.
        /// </summary>
        public IDictionary<string, Action<RequestContext>> RequestHandlers{ get; }= new Dictionary<string, Action<RequestContext>>();

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public KingfisherCommunicationServer(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            this.mConfiguration = configuration;
            this.mLogger = loggerFactory.CreateLogger<ICommunicationServer>();

            // Up to eight requests are processed in parallel on the default scheduler. A slow
            // handler therefore delays only its own request, but handlers must tolerate running
            // concurrently.
            this.mTasks = new ActionBlock<RequestContext>((RequestContext context) =>
            {
                this.mLogger.LogDebug(string.Format("Start handle client request {0}", context.Method));

                // Call each request handler until the request has been handled.
                var handlers = this.RequestHandlers;
                if (handlers != null && handlers.Any())
                {
                    foreach (var handler in handlers.Values)
                    {
                        // Checked before each call, so a handler that sets IsHandled stops the
                        // remaining handlers. If no handler sets it, every handler runs once.
                        if (context.IsHandled)
                        {
                            break;
                        }

                        // An exception from one handler is logged, and the loop moves on to the
                        // next handler. A failing handler therefore neither faults the block nor
                        // keeps later handlers from seeing the request.
                        try
                        {
                            handler(context);
                        }
                        catch (Exception ex)
                        {
                            this.mLogger.LogError(string.Format("Handle client request {0} error: {1}", context.Method, ex.GetFullExceptionMessage()));
                        }
                    }
                }

                this.mLogger.LogDebug(string.Format("Finish handle client request {0}", context.Method));
            },
                                                                  new ExecutionDataflowBlockOptions
                                                                  {
                                                                      TaskScheduler = TaskScheduler.Default,
                                                                      MaxDegreeOfParallelism = 8,
                                                                  });
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public Task InitializeAsync()
        {
            // The returned task completes after Initialize returns. Because Initialize catches and
            // logs its errors, the task does not fault when the connection fails.
            return Task.Factory.StartNew(() => this.Initialize());
        }

        /// <summary>
        /// Publish the response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>A task that represents the completion of publish operation.</returns>
        public Task PublishAsync(CommunicationResponse response)
        {
            return Task.Factory.StartNew(() => this.Publish(response));
        }

        /// <summary>
        /// Start
        /// </summary>
        public Task StartAsync()
        {
            return Task.Factory.StartNew(() => this.Start());
        }

        /// <summary>
        /// Stop
        /// </summary>
        public Task StopAsync()
        {
            return Task.Factory.StartNew(() => this.Stop());
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Waits until the remote connection is established. Any failure is only logged.
                RemoteConnection.EstablishAndWait();
            }
            catch(Exception ex)
            {
                this.mLogger.LogError(string.Format("Initialize KCF error: {0}", ex.GetFullExceptionMessage()));
            }
        }

        /// <summary>
        /// Start
        /// </summary>
        public void Start()
        {
            try
            {
                var arguments = new ArgMap();
                // These keys are filled by CommunicationComponent.Configure. GetValue here has no
                // fallback default, unlike the ConfigurationExtensions helpers.
                var serviceName = this.mConfiguration.GetValue<string>(ConfigurationNames.DiscoveryServiceName);
                var serviceDescription = this.mConfiguration.GetValue<string>(ConfigurationNames.DiscoveryServiceDescription);
                var serviceManufacturer = this.mConfiguration.GetValue<string>(ConfigurationNames.DiscoveryServiceManufacturer);

                // The service is created with an empty argument map.
                this.mService = new MService(serviceName, arguments);

                // Insert 3 RI pairs into the service registration info map.
                this.mService.RegistrationInfo[RI_VERSION] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                this.mService.RegistrationInfo[RI_DESCRIPTION] = serviceDescription;
                this.mService.RegistrationInfo[RI_MANUFACTURER] = serviceManufacturer;

                // Each service call is forwarded to HandleRequest, which only queues it, so the
                // callback returns without waiting for the handlers.
                this.mService.ServiceCalledCallback = new Action<ServiceParameters>(
                    parameters =>
                {
                    this.HandleRequest(parameters);
                });

                this.mService.Start();
            }
            catch (Exception ex)
            {
                this.mLogger.LogError(string.Format("Start KCF error: {0}", ex.GetFullExceptionMessage()));
            }
        }

        /// <summary>
        /// Stop
        /// </summary>
        public void Stop()
        {
            if (this.mService != null)
            {
                try
                {
                    // Detaching the callback before Close means any call the service makes from
                    // then on finds no callback and never reaches HandleRequest.
                    this.mService.ServiceCalledCallback = null;
                    this.mService.Close();
                    // Reached only when Close succeeds. If Close throws, mService stays set and a
                    // later Stop tries to close it again.
                    this.mService = null;
                }
                catch (Exception ex)
                {
                    this.mLogger.LogError(string.Format("Stop KCF error: {0}", ex.GetFullExceptionMessage()));
                }
            }
        }

        /// <summary>
        /// Publish the response.
        /// </summary>
        /// <param name="response">The response.</param>
        public void Publish(CommunicationResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            var mgr = CommunicationManager.Instance;
            // A missing manager, an empty method name or a missing body makes Publish return
            // without doing anything, while a null response itself throws.
            if (mgr == null || string.IsNullOrEmpty(response.Method) || response.Body == null)
            {
                return;
            }

            // The body's data is converted to an ArgMap and published under the response's method
            // name.
            mgr.Publish(response.Method, response.Body.Data.ToArgMap());
        }

        private void HandleRequest(ServiceParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // Post queues the request and returns at once, and the handler loop runs later on the
            // dataflow block.
            this.mTasks.Post(new KingfisherRequestContext(parameters));
        }
    }
} 
