/*
 * Connects to a server service through the shared CommunicationManager and exchanges requests and
 * subscriptions with it. Initialize establishes the remote connection and waits for the service
 * named in configuration, and IsConnected keeps the result of that wait. Send and SendAsync call a
 * server method and pass the reply to the request's SuccessHandler or its ErrorHandler. Subscribe
 * wraps each handler in a callback and records the pair under its topic, so Unsubscribe can give
 * the manager back the same callback. Every call returns without doing anything when
 * CommunicationManager.Instance is null.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;


namespace ConnectionExpert.Client.Components.Communication
{
    /// <summary>
    /// 基于金鱼的通讯服务
    /// </summary>
    public class KingfisherCommunicationClient : ICommunicationClient
    {
        /// <summary>
        /// The limit for the readiness wait in Initialize. Start waits only 100 in the same unit.
        /// </summary>
        private const int DefaultConnectionTimeout = 5000;
        private readonly IConfiguration mConfiguration;
        private readonly ILogger mLogger;
        /// <summary>
        /// Read once from configuration and used as the target of every call and every readiness
        /// wait.
        /// </summary>
        private string mServerName;

        public KingfisherCommunicationClient(IConfiguration config, ILoggerFactory loggerFactory)
        {
            mConfiguration = config;
            mLogger = loggerFactory.CreateLogger<KingfisherCommunicationClient>();
            mServerName = mConfiguration.GetDiscoveryServiceName();
        }

        public bool IsConnected { get; private set; }

        public Task InitializeAsync()
        {
            // Runs Initialize on a pool thread. The task ends when the readiness wait returns.
            return Task.Factory.StartNew(() => Initialize());
        }

        public void Initialize()
        {
            // The connection is established before the wait, and IsConnected then records whether
            // the service became ready within the limit.
            RemoteConnection.Establish();
            IsConnected = CommunicationDirectory.WaitForServiceReady(mServerName, null, DefaultConnectionTimeout);
        }

        public Task SendAsync(CommunicationRequest request, int timeout)
        {
            // Blocks a pool thread on CallWait. With no manager, the task completes without
            // calling either handler.
            return Task.Run(() =>
            {
                var manager = CommunicationManager.Instance;

                if (manager == null)
                {
                    return;
                }
                mLogger.LogDebug($"Start to send request '{request.Method}'.");

                Action<string> errorCallback = (error) =>
                {
                    mLogger.LogWarning($"Error '{error}' occured when send request '{request.Method}'.");
                };

                try
                {
                    var response = manager.CallWait(manager.ServiceNode,
                                                mServerName,
                                                request.Method,
                                                request.Body.ConvertToArgmap(),
                                                timeout);

                    // With no SuccessHandler, the response is discarded and the finish message
                    // isn't logged.
                    if (request.SuccessHandler != null)
                    {
                        try
                        {
                            KingfisherResponseBody responseBody = new KingfisherResponseBody(response);
                            request.SuccessHandler?.Invoke(responseBody);
                            mLogger.LogDebug($"Finish send request '{request.Method}'.");
                        }
                        catch (Exception ex)
                        {
                            // An exception from SuccessHandler is only logged here. ErrorHandler
                            // is not called for it.
                            errorCallback(ex.Message);
                            mLogger.LogWarning($"Error occurred when handle api '{request.Method}'.");
                            ex.Handle(mLogger);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure of the call itself, or of converting the body, is logged first. It
                    // then goes to ErrorHandler as text, or to the framework's handler when no
                    // ErrorHandler is set.
                    errorCallback(ex.Message);

                    if (request.ErrorHandler != null)
                    {
                        TextResponseBody errorBody = new TextResponseBody(ex.Message);
                        request.ErrorHandler?.Invoke(errorBody);
                    }
                    else
                    {
                        ex.Handle(mLogger);
                    }
                }
            });
        }

        public void Send(CommunicationRequest request, int timeout)
        {
            ICommunicationManager manager = CommunicationManager.Instance;

            if (manager == null)
            {
                return;
            }

            mLogger.LogDebug($"Start to send request '{request.Method}'.");

            Action<string> errorCallback = (error) =>
            {
                mLogger.LogWarning($"Error '{error}' occured when send request '{request.Method}'.");
            };

            // Returns before the reply arrives, and the handlers run later from the manager's
            // callbacks. With no catch here, an exception thrown by Call or by the conversion
            // reaches the caller.
            manager.Call(manager.ServiceNode,
                         mServerName,
                         request.Method,
                         request.Body.ConvertToArgmap(),
                         (response) =>
                         {
                             try
                             {
                                 var responseBody = new KingfisherResponseBody(response);
                                 request.SuccessHandler?.Invoke(responseBody);
                             }
                             catch (Exception ex)
                             {
                                 ex.Handle(mLogger);
                             }
                         },
                         (response) =>
                         {
                             // The error text is handed to ErrorHandler before it is logged.
                             var responseBody = new TextResponseBody(response);
                             request.ErrorHandler?.Invoke(responseBody);
                             errorCallback(response);
                         },
                         timeout); 
        }

        public Task StartAsync()
        {
            return Task.Factory.StartNew(() => Start());
        }

        public void Start()
        {
            // Checks readiness again with a short wait instead of reconnecting.
            EnsureConnected();
        }

        public Task StopAsync()
        {
            return Task.Factory.StartNew(() => Stop());
        }

        public void Stop()
        {
            // Only the flag changes. Subscriptions and the connection stay as they are.
            IsConnected = false;
        }

        private void EnsureConnected()
        {
          IsConnected = CommunicationDirectory.WaitForServiceReady(mServerName, null,100);
        }


        public void Subscribe(string topic, SubscribeResponseDelegate handler)
        {
            ICommunicationManager manager = CommunicationManager.Instance;

            if (manager == null)
            {
                return;
            }
            // The wrapper passes the handler the topic given to Subscribe, not the published one,
            // and it logs handler exceptions so they don't reach the manager.
            SubscriberCallback callback = (string publishedTopic, ArgMap argMap) =>
            {
                try
                {
                    var responseBody = new KingfisherResponseBody(argMap);
                    handler(topic, responseBody);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger);
                }
            };

            // The wrapper is recorded under its topic because Unsubscribe must give the manager
            // this same delegate instance, and a new lambda would not match.
            mResponseSubscribes.Add(topic, new ResponseCallbackDescriptor()
            {
                Handler = handler,
                Callback = callback
            });

            manager.AddSubscriber(topic, callback);
        }

        public void Unsubscribe(string topic, SubscribeResponseDelegate handler)
        {
            ICommunicationManager manager = CommunicationManager.Instance;

            if (manager == null)
            {
                return;
            }

            IList<ResponseCallbackDescriptor> descriptors = null;

            if (mResponseSubscribes.TryGetValue(topic, out descriptors))
            {
                // Handlers are matched by delegate equality. If a handler was subscribed twice,
                // one call removes only the first entry, and an unknown topic or handler changes
                // nothing.
                var descriptor = descriptors.FirstOrDefault(x => x.Handler == handler);

                if (descriptor != null)
                {
                    manager.RemoveSubscriber(topic, descriptor.Callback);
                    descriptors.Remove(descriptor);
                }
            }
        }

        private class ResponseCallbackDescriptor
        {
            /// <summary>
            /// 目标客户端支持的监听侧的回调方法
            /// </summary>
            public SubscribeResponseDelegate Handler { get; set; }
            /// <summary>
            /// 注册到通讯管理器的订阅回调
            /// </summary>
            public SubscriberCallback Callback { get; set; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the map exists before the first
        /// Subscribe.
        /// </summary>
        private readonly ListValueDictionary<string, ResponseCallbackDescriptor> mResponseSubscribes = new ListValueDictionary<string, ResponseCallbackDescriptor>();
    }
}
