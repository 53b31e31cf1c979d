/*
 * Carries requests and topic subscriptions to the Connectivity.InstrumentDiscoveryService over the
 * shared CommunicationManager. Initialize establishes the remote connection and waits for that
 * service before setting IsConnected. SendAsync blocks a pool thread on CallWait, while Send
 * returns at once and lets the manager run callbacks later. Whenever CommunicationManager.Instance
 * is null, requests, subscriptions and removals are silently dropped. Subscribe wraps each handler
 * in its own callback and records the pair, because only that wrapper instance can later be passed
 * to RemoveSubscriber.
 */
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Connectivity.Common;
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Dorbelio.GartaLin.InstrumentIO.Tracing
{
    public class KingFisherCommunicationClient : ICommunicationClient
    {
        private const int DefaultConnectionTimeout = 5000;
        private string mServerName;
        /// <summary>
        /// Per topic, the handlers given to Subscribe paired with the wrapper callbacks registered
        /// for them.
        /// </summary>
        private readonly ListValueDictionary<string, ResponseCallbackDescriptor> mResponseSubscribes = new ListValueDictionary<string, ResponseCallbackDescriptor>();

        public KingFisherCommunicationClient()
        {
            mServerName = "Connectivity.InstrumentDiscoveryService";
        }

        public bool IsConnected { get; private set; }

        public void Initialize()
        {
            RemoteConnection.Establish();
            CommunicationDirectory.WaitForServiceReady(mServerName, timeoutMilliseconds: DefaultConnectionTimeout);

            // IsConnected becomes true only if both calls above return without throwing.
            IsConnected = true;
        }

        public Task InitializeAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                Initialize();
            });
        }

        public Task SendAsync(CommunicationRequest request, int timeout)
        {
            // Every exception inside is caught, so the returned task completes normally even when
            // the call fails; with no manager, neither handler runs.
            return Task.Run(() =>
            {
                var manager = CommunicationManager.Instance;
                if(manager == null)
                {
                    return;
                }

                Action<string> errorCallback = error =>
                {
                    Debug.WriteLine($"Error calling {request.Method}: {error}");
                };
                try
                {
                    // The pool thread stays blocked until the response arrives or the timeout
                    // ends. Any exception from the call reaches the outer catch and the request's
                    // ErrorHandler.
                    ArgMap response = manager.CallWait(manager.ServiceNode, mServerName, request.Method, request.Body.ConvertToArgmap(), timeoutMilliseconds: timeout);
                    if (request.SuccessHandler != null)
                    {
                        // A throwing SuccessHandler is only printed; the inner catch keeps it from
                        // being reported to the ErrorHandler as a failed call.
                        try
                        {
                            var result = new KingfisherResponseBody(response);
                            request.SuccessHandler?.Invoke(result);
                        }
                        catch (Exception e)
                        {
                            System.Console.WriteLine(e.ToString());
                        }
                    }
                }
                catch (Exception exception)
                {
                    errorCallback(exception.Message);
                    if (request.ErrorHandler != null)
                    {
                        var result = new TextResponseBody(exception.Message);
                        request.ErrorHandler?.Invoke(result);
                    }
                    else
                    {
                        System.Console.WriteLine(exception.ToString());
                    }
                }
            });
        }

        public void Send(CommunicationRequest request, int timeout)
        {
            var manager = CommunicationManager.Instance;
            if (manager == null)
            {
                return;
            }

            Action<string> errorCallback = error =>
            {
                System.Console.WriteLine(error);
            };

            // Returns without waiting; the handlers run later on whatever thread the manager uses
            // for callbacks, and the error path calls the ErrorHandler before printing.
            manager.Call(manager.ServiceNode, mServerName, request.Method, argmap: request.Body.ConvertToArgmap(), successCallback: response =>
            {
                try
                {
                    var result = new KingfisherResponseBody(response);
                    request.SuccessHandler?.Invoke(result);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.ToString());
                }
            }, errorCallback: response =>
            {
                var result = new TextResponseBody(response);
                request.ErrorHandler?.Invoke(result);
                errorCallback(response);
            }, timeoutMilliseconds: timeout);
        }

        public Task StartAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                Start();
            });
        }

        public void Start()
        {
            // Start waits only 100 ms and does not set IsConnected.
            EnsureConnected();
        }

        public Task StopAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                Stop();
            });
        }

        public void Stop()
        {
            // Only the flag changes: the connection and all subscriptions stay in place.
            IsConnected = false;
        }

        private void EnsureConnected()
        {
            CommunicationDirectory.WaitForServiceReady(mServerName, timeoutMilliseconds: 100);
        }

        public void Subscribe(string topic, SubscribeResponseDelegate handler)
        {
            var manager = CommunicationManager.Instance;
            if (manager == null)
            {
                return;
            }

            SubscriberCallback callback = (publishedTopic, argMap) =>
            {
                try
                {
                    var result = new KingfisherResponseBody(argMap);
                    // The handler receives the topic it subscribed with, not publishedTopic.
                    handler(topic, result);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.ToString());
                }
            };

            mResponseSubscribes.Add(topic, new ResponseCallbackDescriptor { Handler = handler, Callback = callback });

            manager.AddSubscriber(topic, callback);
        }

        public void Unsubscribe(string topic, SubscribeResponseDelegate handler)
        {
            var manager = CommunicationManager.Instance;
            if (manager == null)
            {
                return;
            }

            IList<ResponseCallbackDescriptor> descriptors = null;
            if (mResponseSubscribes.TryGetValue(topic, out descriptors))
            {
                // Delegate equality compares target and method, so an equal delegate built
                // elsewhere also matches. Each call removes only the first match, so a handler
                // subscribed twice needs two calls.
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
            public SubscribeResponseDelegate Handler { get; set; }

            public SubscriberCallback Callback { get; set; }
        }
    }
}
