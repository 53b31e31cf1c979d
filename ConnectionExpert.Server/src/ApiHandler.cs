/*
 * Runs each request through a pipeline of blocks that callers register on HandlerBuilder. The
 * pipeline is built once, on the first Invoke, and then cached, so blocks must be registered
 * before the first request arrives. ConfigureWithDefault registers the logging, exception-handling
 * and invoke blocks in a fixed order.
 */
using System;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public class ApiHandler : IApiHandler
    {
        private readonly IApiRepository mRepository;
        private readonly IPipelineBuilder mBuilder;
        private readonly IServiceProvider mServiceProvider;
        private IPipeline mPipeline;

        public ApiHandler(IApiRepository repository, IServiceProvider serviceProvider)
        {
            mRepository = repository;
            mServiceProvider = serviceProvider;
            mBuilder = new PipelineBuilder(serviceProvider);
        }

        public IPipelineBuilder HandlerBuilder => mBuilder;

        public void Invoke(RequestContext context)
        {
            // The pipeline is built on the first call and reused for every later request.
            if (mPipeline == null)
                mPipeline = mBuilder.BuildPipeline();
           
            var handleContext = new PipelineContext { ServiceProvider = mServiceProvider };
            handleContext.SetRequest(context);
            // Blocks the calling thread until the async pipeline finishes. If the pipeline throws,
            // GetResult rethrows and IsHandled stays unset.
            mPipeline.ProcessRequestAsync(handleContext).GetAwaiter().GetResult();
            context.IsHandled = true;
        }
    }

    public static class ApiHandlerExtensions
    {
        public static IApiHandler ConfigureWithDefault(this IApiHandler handler)
        {
            // Blocks are added in this sequence, so the order of these three calls is the order
            // they are registered in the builder.
            handler.HandlerBuilder.UseBlock<ApiLoggingBlock>();
            handler.HandlerBuilder.UseBlock<ApiExceptionHandleBlock>();
            handler.HandlerBuilder.UseBlock<ApiInvokeBlock>();
            return handler;
        }
    }
}
