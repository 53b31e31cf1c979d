/*
 * Extension helpers over the communication interfaces. On the server side, request handlers are
 * kept in the server's RequestHandlers dictionary, keyed by name. On the client side, a connection
 * is brought up by Initialize and then Start, and a request is built from a method name, data and
 * two callbacks, then handed to the client's own Send or SendAsync with the caller's timeout.
 * GetData converts a body's Data to a model through ToModel, with null data giving default(T).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Framework
{
    public static class CommunicationExtensions
    {
        public static void RegisterRequestHandler(this ICommunicationServer server, string name,
            Action<RequestContext> handler)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (handler == null)
                throw new ArgumentNullException("handler");

            // Assigning through the indexer means registering a name again replaces its handler
            // instead of throwing.
            server.RequestHandlers[name] = handler;
        }
        public static void UnregisterRequestHandler(this ICommunicationServer server, string name)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Removing a name that was never registered is not an error; IDictionary.Remove just
            // returns false.
            server.RequestHandlers.Remove(name);
        }
        public static T GetData<T>(this CommunicationDataBody body)
        {
            if (body == null)
                throw new ArgumentNullException("body");

            // Null data gives default(T), such as null for a class or 0 for an int, without
            // calling ToModel.
            if (body.Data == null)
                return default(T);

            return body.Data.ToModel<T>();
        }

        //// Initlize or start connection

        public async static Task SetupConnectionAsync(this ICommunicationClient client)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            // Start is awaited only after InitializeAsync completes, so the two never overlap.
            await client.InitializeAsync();
            await client.StartAsync();
        }

        public static void SetupConnection(this ICommunicationClient client)
        {
            if (client == null)
                throw new ArgumentNullException("client");

            var setupHandler = new Action(() =>
            {
                client.Initialize();
                client.Start();
            });

            // There is one initial attempt and then at most 10 retries, with a 100 ms pause after
            // each retry that fails. That makes up to 11 attempts and about 1 s of waiting. If the
            // client is still not connected, the method returns without throwing, so callers must
            // check IsConnected themselves.
            setupHandler(); //Initial setup
            if (!client.IsConnected)
            {
                // On connection failure, retry a fixed number of times until the connection succeeds.
                int retryCountLimit = 10;
                int retries = 0;
                while (!client.IsConnected && retries < retryCountLimit)
                {
                    setupHandler();
                    retries++;
                    if (client.IsConnected)
                        break;
                    // Waiting on Task.Delay blocks the calling thread for the pause.
                    Task.Delay(100).Wait();
                }
            }
        }

        public static void Send(this ICommunicationClient client, string method, object data,
            Action<object> successHandler, Action<object> errorHandler, int timeout)
        {
            // The callbacks travel inside the request; when they run depends on the client's Send
            // implementation.
            var request = new CommunicationRequest();
            request.Method = method;
            request.Body.Data = data;
            request.SuccessHandler = successHandler;
            request.ErrorHandler = errorHandler;
            client.Send(request, timeout);
        }

        public static async Task SendAsync(this ICommunicationClient client, string method, object data,
            Action<object> successHandler, Action<object> errorHandler, int timeout)
        {
            var request = new CommunicationRequest();
            request.Method = method;
            request.Body.Data = data;
            request.SuccessHandler = successHandler;
            request.ErrorHandler = errorHandler;
           await client.SendAsync(request, timeout);
        }

    }
}
