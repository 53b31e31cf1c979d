using System;
using System.Threading;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Xunit;

namespace Tests.Shared
{
    // A route of the running server called through ConnectionExpert.Client.Components.Communication's fabric client, as the client modules call it; for the test
    // projects that compile it beside ServerRunner.cs (they reference ConnectionExpert.Client.Components.Communication).
    public static class RouteCalls
    {
        /// <summary>Calls a route; the answer, or an exception with the route's error text.</summary>
        public static IResponseBody Send(KingfisherCommunicationClient client, string method, object data, int timeout)
        {
            IResponseBody answer = null, error = null;
            var request = new CommunicationRequest { Method = method, SuccessHandler = b => answer = b, ErrorHandler = b => error = b };
            request.Body.Data = data;
            client.SendAsync(request, timeout).Wait();
            if (error != null)
                throw new InvalidOperationException((string)error.Raw);
            Assert.NotNull(answer);
            return answer;
        }

        /// <summary>Waits (bounded) until the condition holds.</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 60000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }
    }
}
