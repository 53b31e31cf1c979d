/*
 * Routes API requests. Providers register named IApiAction handlers in an IApiRepository, and each
 * request runs through a pipeline of blocks built by PipelineBuilder. Every block receives a
 * delegate that starts the next block. The RequestContext travels inside
 * PipelineContext.Properties through the SetRequest and GetRequest extensions. The blocks here log
 * timing, turn exceptions into error responses, and dispatch on RequestContext.Method to the
 * registered action. The file also has a coordinator that runs work on each registered
 * ICommunicationServer and logs each failure separately, and an extension that publishes a
 * MessageRecord as an agent announcement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>One API route: the handler of a request.</summary>
    public interface IApiAction
    {
        void Invoke(RequestContext context);
    }

    /// <summary>An API action made from a delegate.</summary>
    public class ApiAction : IApiAction
    {
        private readonly Action<RequestContext> mAction;

        public ApiAction(Action<RequestContext> action)
        {
            mAction = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void Invoke(RequestContext context)
        {
            mAction(context);
        }
    }

    /// <summary>The API routes by method name.</summary>
    public interface IApiRepository
    {
        IDictionary<string, IApiAction> Actions { get; }
    }

    /// <summary>Registers routes on the API repository.</summary>
    public interface IApiProvider
    {
        void Register(IApiRepository repository);
    }

    /// <summary>Handles a request through the request pipeline.</summary>
    public interface IApiHandler
    {
        IPipelineBuilder HandlerBuilder { get; }
        void Invoke(RequestContext context);
    }

    /// <summary>One step of the request pipeline; it calls next to go on.</summary>
    public interface IPipelineBlock
    {
        Task InvokeAsync(PipelineContext context, Func<Task> next);
    }

    /// <summary>The request pipeline.</summary>
    public interface IPipeline
    {
        Task ProcessRequestAsync(PipelineContext context);
    }

    /// <summary>Builds the request pipeline from blocks, in the order they are added.</summary>
    public interface IPipelineBuilder
    {
        IPipelineBuilder UseBlock<T>() where T : IPipelineBlock;
        IPipeline BuildPipeline();
    }

    public class PipelineBuilder : IPipelineBuilder
    {
        private readonly IServiceProvider mServiceProvider;
        /// <summary>
        /// Only the block types are stored. Instances are created at BuildPipeline, so each built
        /// pipeline gets fresh block objects, and blocks run in the order UseBlock was called.
        /// </summary>
        private readonly List<Type> mBlocks = new List<Type>();

        public PipelineBuilder(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        public IPipelineBuilder UseBlock<T>() where T : IPipelineBlock
        {
            mBlocks.Add(typeof(T));
            return this;
        }

        public IPipeline BuildPipeline()
        {
            // ToList forces every block to be constructed now, so a constructor failure surfaces
            // at build time rather than on the first request.
            return new Pipeline(mBlocks.Select(CreateBlock).ToList());
        }

        private IPipelineBlock CreateBlock(Type type)
        {
            // Uses the public constructor with the most parameters. A block type with no public
            // constructor makes First throw InvalidOperationException.
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            // A parameter of type IServiceProvider receives the provider itself. Every other
            // parameter is resolved with GetService, and a service that cannot be resolved is
            // passed in as null.
            var args = ctor.GetParameters().Select(p => p.ParameterType == typeof(IServiceProvider) ? mServiceProvider : mServiceProvider.GetService(p.ParameterType)).ToArray();
            return (IPipelineBlock)ctor.Invoke(args);
        }

        private sealed class Pipeline : IPipeline
        {
            private readonly IList<IPipelineBlock> mBlocks;

            public Pipeline(IList<IPipelineBlock> blocks)
            {
                mBlocks = blocks;
            }

            public Task ProcessRequestAsync(PipelineContext context)
            {
                return Run(0, context);
            }

            /// <summary>
            /// Chains the blocks recursively. With blocks [A, B], A gets next = Run(1), which calls
            /// B with next = Run(2), an already completed task. The last block's next therefore
            /// does nothing.
            /// </summary>
            private Task Run(int index, PipelineContext context)
            {
                if (index >= mBlocks.Count)
                {
                    return Task.FromResult(0);
                }
                // A block that never calls next ends the request there, and no later block runs.
                return mBlocks[index].InvokeAsync(context, () => Run(index + 1, context));
            }
        }
    }

    /// <summary>The request a pipeline context carries.</summary>
    public static class PipelineContextExtensions
    {
        private const string RequestKey = "Request";

        public static void SetRequest(this PipelineContext context, RequestContext request)
        {
            context.Properties[RequestKey] = request;
        }

        public static RequestContext GetRequest(this PipelineContext context)
        {
            object request;
            // Returns null when no request was stored or the stored value is not a RequestContext,
            // which is why every block checks for null.
            return context.Properties.TryGetValue(RequestKey, out request) ? request as RequestContext : null;
        }
    }

    /// <summary>Logs each request with its duration.</summary>
    public class ApiLoggingBlock : IPipelineBlock
    {
        public async Task InvokeAsync(PipelineContext context, Func<Task> next)
        {
            var request = context.GetRequest();
            var logger = context.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger("Api");
            // The stopwatch spans await next(), so the logged duration includes every later block.
            // If a later block throws, the finish line is not logged and the exception propagates
            // to an earlier block.
            var watch = Stopwatch.StartNew();
            logger?.LogDebug("Request {0} started.", request == null ? string.Empty : request.Method);
            await next();
            logger?.LogDebug("Request {0} finished in {1} ms.", request == null ? string.Empty : request.Method, watch.ElapsedMilliseconds);
        }
    }

    /// <summary>Turns an exception of a later block into an error answer.</summary>
    public class ApiExceptionHandleBlock : IPipelineBlock
    {
        public async Task InvokeAsync(PipelineContext context, Func<Task> next)
        {
            try
            {
                // Catches only exceptions from blocks after this one. The exception is not
                // rethrown, so the pipeline task completes normally after the error has been
                // answered.
                await next();
            }
            catch (Exception ex)
            {
                var request = context.GetRequest();
                var logger = context.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger("Api");
                ex.Handle(logger, string.Format("Request {0} failed.", request == null ? string.Empty : request.Method));
                if (request != null)
                {
                    // Answers the request with the exception's message. Without a request the
                    // failure is only logged.
                    request.Response(null, ex.Message);
                }
            }
        }
    }

    /// <summary>Calls the route registered for the request's method; an unknown method is answered with an error.</summary>
    public class ApiInvokeBlock : IPipelineBlock
    {
        public Task InvokeAsync(PipelineContext context, Func<Task> next)
        {
            var request = context.GetRequest();
            if (request == null)
            {
                // Without a request there is nothing to dispatch, so control passes straight to
                // the next block.
                return next();
            }
            var repository = context.ServiceProvider.GetApiRepository();
            IApiAction action;
            // A null Method or a missing repository is treated the same as an unregistered method
            // name.
            if (repository != null && request.Method != null && repository.Actions.TryGetValue(request.Method, out action))
            {
                // The action runs synchronously. Whatever it throws propagates to an
                // exception-handling block placed earlier in the pipeline.
                action.Invoke(request);
            }
            else
            {
                request.Response(null, string.Format("Unknown method '{0}'.", request.Method));
            }
            // next is called on both branches, so blocks after this one run whether or not a route
            // matched.
            return next();
        }
    }

    public static class ApiRepositoryExtensions
    {
        public static IApiRepository Register(this IApiRepository repository, string name, Action<RequestContext> action)
        {
            // The indexer replaces an existing route of the same name, so registering a name again
            // silently overrides the earlier handler.
            repository.Actions[name] = new ApiAction(action);
            return repository;
        }
    }

    /// <summary>Runs work on every communication server.</summary>
    public interface ICommunicationCoordinator
    {
        void Run(Action<ICommunicationServer> action);
        void Run(Func<ICommunicationServer, Task> action);
    }

    public class DefaultCommunicationCoordinator : ICommunicationCoordinator
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        public DefaultCommunicationCoordinator(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            // loggerFactory is dereferenced here, so it must not be null.
            mLogger = loggerFactory.CreateLogger(nameof(DefaultCommunicationCoordinator));
        }

        public void Run(Action<ICommunicationServer> action)
        {
            // Servers run one after another. An exception from one is logged and the loop moves on
            // to the next.
            foreach (var server in Servers())
            {
                try
                {
                    action(server);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger, "Communication server action failed.");
                }
            }
        }

        /// <summary>Starts the work on every server without waiting for it; failures are logged.</summary>
        public void Run(Func<ICommunicationServer, Task> action)
        {
            foreach (var server in Servers())
            {
                try
                {
                    // The returned task is not awaited, and only a faulted task is logged, from
                    // its continuation. A synchronous throw, including ContinueWith on a null
                    // task, lands in the catch below.
                    action(server).ContinueWith(t => t.Exception.Handle(mLogger, "Communication server action failed."), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger, "Communication server action failed.");
                }
            }
        }

        private IEnumerable<ICommunicationServer> Servers()
        {
            // Takes a snapshot list with null entries removed. A null result from GetServices
            // counts as no servers.
            return (mServiceProvider.GetServices<ICommunicationServer>() ?? Enumerable.Empty<ICommunicationServer>()).Where(s => s != null).ToList();
        }
    }

    /// <summary>Publishes topics to the clients.</summary>
    public interface INotificationPublisher
    {
        void Publish(string topic, object data);
        void RegisterPublishAction(string topic, Action<object> action);
        void UnregisterPublishAction(string topic);
    }

    public static class NotificationPublisherExtensions
    {
        /// <summary>
        /// Publishes a message for the user as an agent announcement (id, format id, context, parameters), the shape
        /// Ace-GetAdvertisementMessages answers with.
        /// </summary>
        public static void PublishServerMessage(this INotificationPublisher publisher, MessageRecord message)
        {
            // A null publisher or message is ignored without any error.
            if (publisher == null || message == null)
            {
                return;
            }
            // Builds { AgentAnnouncements_Publication: [ { MessageId, Context, MessageFormatId,
            // Parameters } ] } and publishes it on the topic of the same name.
            var item = new MetaDictionary();
            item["MessageId"] = message.MessageId;
            item["Context"] = message.Context;
            item["MessageFormatId"] = message.MessageFormatId;
            item["Parameters"] = message.Parameters;
            var list = new MetaList();
            list.Add(item);
            var data = new MetaDictionary();
            data[KnownConstants.AgentAnnouncements_Publication] = list;
            publisher.Publish(KnownConstants.AgentAnnouncements_Publication, data);
        }
    }

}
