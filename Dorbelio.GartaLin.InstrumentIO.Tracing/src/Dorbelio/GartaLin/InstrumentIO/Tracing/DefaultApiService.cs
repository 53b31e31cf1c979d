/*
 * Turns an API name, parameters and two callbacks into a framework communication request and
 * passes it to a communication client, through Send, which returns nothing, or through SendAsync,
 * whose task is returned. The client is initialized and then started once, in the constructor, so
 * every later call sends on a client that has already been started. The service keeps no state
 * besides that client.
 */
using ConnectionExpert.Client.Framework;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorbelio.GartaLin.InstrumentIO.Tracing
{
    public class DefaultApiService : IApiService
    {
        private readonly ConnectionExpert.Framework.ICommunicationClient mClient;

        public DefaultApiService(ConnectionExpert.Framework.ICommunicationClient client)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            mClient = client;
            // If Initialize or Start throws, the exception leaves the constructor and no service
            // is created.
            mClient.Initialize();
            mClient.Start();
        }

        public void Call(string apiName,
                         object parameters,
                         Action<ConnectionExpert.Framework.IResponseBody> successCallback,
                         Action<ConnectionExpert.Framework.IResponseBody> errorCallback,
                         int timeout = 5000,
                         IDictionary<string, string> additional = null)
        {
            if (string.IsNullOrEmpty(apiName))
            {
                throw new ArgumentNullException(nameof(apiName));
            }

            var request = new ConnectionExpert.Framework.CommunicationRequest();
            request.Method = apiName;
            // Parameters may be null and are stored in the body's Data as given.
            request.Body.Data = parameters;
            // Properties are only replaced when additional entries are given; otherwise the body
            // keeps the properties it was created with.
            if (additional != null)
            {
                request.Body.Properties = additional;
            }
            request.SuccessHandler = successCallback;
            // Both handlers are attached here, and the client decides which of them runs for a
            // response.
            request.ErrorHandler = errorCallback;
            mClient.Send(request, timeout);
        }

        public Task CallAsync(string apiName,
                         object parameters,
                         Action<ConnectionExpert.Framework.IResponseBody> successCallback,
                         Action<ConnectionExpert.Framework.IResponseBody> errorCallback,
                         int timeout = 5000,
                         IDictionary<string, string> additional = null)
        {
            if (string.IsNullOrEmpty(apiName))
            {
                throw new ArgumentNullException(nameof(apiName));
            }

            var request = new ConnectionExpert.Framework.CommunicationRequest();
            request.Method = apiName;
            request.Body.Data = parameters;
            if (additional != null)
            {
                request.Body.Properties = additional;
            }
            request.SuccessHandler = successCallback;
            request.ErrorHandler = errorCallback;
            // The task comes straight from the client; response data reaches the caller through
            // the handlers on the request, not through the task.
            return mClient.SendAsync(request, timeout);
        }
    }
}
