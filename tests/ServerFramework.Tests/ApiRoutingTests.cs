/*
 * Checks that a request sent through a pipeline of logging, exception-handling and invoke blocks
 * reaches the action registered under its method name, and that an unknown or throwing action
 * answers with an error instead of data. The host's container holds a repository instance
 * registered as IApiRepository, whose Actions map keeps each action under its method name. Send
 * builds a new pipeline for each request, places a TestRequest in a PipelineContext and returns
 * that request, so the test reads whatever the pipeline passed to Response.
 */
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Xunit;

namespace ServerFramework.Tests
{
    public class ApiRoutingTests
    {
        /// <summary>
        /// Keeps the last Response call in Data and Error so the assertions can read the pipeline's
        /// answer; GetData yields the default and the metadata is empty.
        /// </summary>
        private sealed class TestRequest : RequestContext
        {
            public object Data;
            public string Error;

            public override void Response(object data, string errorMessage = null)
            {
                Data = data;
                Error = errorMessage;
            }

            public override T GetData<T>() => default(T);

            public override IMetaDictionary GetMetadata() => new MetaDictionary();
        }

        private sealed class Repository : IApiRepository
        {
            public System.Collections.Generic.IDictionary<string, IApiAction> Actions { get; } = new System.Collections.Generic.Dictionary<string, IApiAction>();
        }

        private static async Task<TestRequest> Send(TestHost host, string method)
        {
            // The blocks are added in this order: logging, exception handling, invoke. The
            // failing-route assertion expects the exception block to turn a thrown exception into
            // the error text.
            var pipeline = new PipelineBuilder(host.Provider).UseBlock<ApiLoggingBlock>().UseBlock<ApiExceptionHandleBlock>().UseBlock<ApiInvokeBlock>().BuildPipeline();
            var request = new TestRequest { Method = method };
            var context = new PipelineContext { ServiceProvider = host.Provider };
            context.SetRequest(request);
            await pipeline.ProcessRequestAsync(context);
            return request;
        }

        [Fact]
        public async Task RequestReachesItsRouteAndUnknownOrFailingRoutesAnswerWithAnError()
        {
            var host = new TestHost();
            var repository = new Repository();
            host.Services.TryRegisterInstance<IApiRepository>(repository);
            repository.Register("Ace-Echo", c => c.Response("pong"));
            repository.Register("Ace-Fail", c => { throw new System.InvalidOperationException("broken"); });

            var echo = await Send(host, "Ace-Echo");
            Assert.Equal("pong", echo.Data);
            Assert.Null(echo.Error);

            var unknown = await Send(host, "Ace-Nothing");
            Assert.Null(unknown.Data);
            // An unregistered method gives no data and an error message that contains the method
            // name.
            Assert.Contains("Ace-Nothing", unknown.Error);

            var failing = await Send(host, "Ace-Fail");
            // The action's exception message, "broken", becomes the error text.
            Assert.Equal("broken", failing.Error);
        }
    }
}
