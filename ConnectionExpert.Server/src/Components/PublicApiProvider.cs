/*
 * Exposes two request handlers, InitiateRescan and GetAllInstrumentsSnapshot, through Register. A
 * rescan runs the discovery engine's DiscoveryAll on a background task. The shared lock and the
 * stored task keep at most one rescan started from here at a time. A request that arrives while a
 * rescan is running only gets a response and, if it asks for one, an indeterminate acknowledgment.
 * The snapshot handler builds the published instrument list from the working repository, the alias
 * repository and the favorite service, under the same lock.
 */
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using System;
using System.Threading.Tasks;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Public API Provider
    /// </summary>
    public sealed class PublicApiProvider : IApiProvider
    {
        private readonly ILogger mLogger;
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentSafeRepository mGoldenModel;
        private readonly IInstrumentRepository mInstrumentRepository;
        private readonly IAliasRepository mAliasRepository;
        private readonly INotificationPublisher mPublisher;
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly IServerEventNotifier mEventNotifier;
        /// <summary>
        /// Holds the last rescan task. It is read and replaced only inside mLock.
        /// </summary>
        private Task mRefreshAllTask;

        private readonly object mLock = new object();

        public PublicApiProvider(IServiceProvider serviceProvider, IInstrumentSafeRepository goldenModel, IInstrumentRepository workingModel, IAliasRepository aliasRepository, IInstrumentDiscoveryEngine engine, INotificationPublisher publisher, IServerEventNotifier notifier, ILoggerFactory loggerFactory)
        {
            this.mServiceProvider = serviceProvider;
            this.mGoldenModel = goldenModel;
            this.mInstrumentRepository = workingModel;
            this.mAliasRepository = aliasRepository;
            this.mEngine = engine;
            this.mEventNotifier = notifier;
            this.mPublisher = publisher;

            this.mLogger = loggerFactory.CreateLogger<PublicApiComponent>();
        }

        private void DoRefreshAll(RequestContext context)
        {
            lock (mLock)
            {
                // A finished, cancelled or faulted task is cleared so that a new rescan can start.
                // A running task sends the request to the else branch below.
                if (IsRefreshAllTaskComplete())
                {
                    mRefreshAllTask = null;
                }

                if (mRefreshAllTask == null)
                {
                    // The request context is passed as the task state. The engine's cancellation
                    // token applies to starting the task. The caller then gets an empty
                    // MetaDictionary at once, before discovery finishes.
                    mRefreshAllTask = Task.Factory.StartNew(DoRefreshAllInternalTask, context, mEngine.CancellationToken.Token);
                    if (mRefreshAllTask != null)
                    {
                        if (context != null)
                        {
                            context.Response(new MetaDictionary());
                        }
                    }
                    else
                    {
                        if (context != null)
                        {
                            context.Response(null, "Unable to start a Rescan");
                        }

                        mLogger.LogInformation("Unable to start a Rescan. The background task is null.");
                    }
                }
                else
                {
                    // While a rescan is still running, an acknowledgment request read from the raw
                    // payload is marked indeterminate and published. The caller still receives an
                    // empty response.
                    AcknowledgmentRequest ackRequest = null;
                    if (context != null && context.Raw != null)
                    {
                        ackRequest = context.GetData<AcknowledgmentRequest>();
                    }

                    if (ackRequest != null && ackRequest.IsAckRequested)
                    {
                        ackRequest.OperationIndeterminate();
                        mEngine.PublishAcknowledgment(ackRequest);
                    }

                    if (context != null)
                    {
                        context.Response(new MetaDictionary());
                    }
                }
            }
        }

        private void DoRefreshAllInternalTask(object parameters)
        {
            // DoRefreshAll accepts a null context, so the context can be null here. In that case
            // ack stays null and DiscoveryAll runs without an acknowledgment.
            RequestContext context = parameters as RequestContext;
            AcknowledgmentRequest ack = null;
            if (context != null && context.Raw != null)
            {
                ack = context.GetMetadata().ToAcknowledgmentInfo();
            }

            mLogger.LogInformation("Beginning RefreshAll process");

            mEngine.DiscoveryAll(ack);
        }

        private void DoGetPublicInstrumentsSnapshot(RequestContext context)
        {
            // Shares the rescan handler's lock, so a snapshot waits while a rescan is being
            // started, but not while the background discovery runs.
            lock (mLock)
            {
                try
                {
                    MetaDictionary response = new MetaDictionary();
                    var favoriteService = mServiceProvider.GetService<IInstrumentFavoriteService>();
                    IMetaList representation = mInstrumentRepository.BuildPublishRepresentation(mAliasRepository, favoriteService);
                    response["Instruments"] = representation;

                    context.Response(response);
                }
                catch
                {
                    context.Response(null, "Error creating instrument snapshot");
                }
            }
        }

        /// <summary>
        /// A null task counts as complete, which is how the first rescan gets started.
        /// </summary>
        private bool IsRefreshAllTaskComplete()
        {
            return mRefreshAllTask == null ||
                mRefreshAllTask.IsCompleted ||
                mRefreshAllTask.IsCanceled ||
                mRefreshAllTask.IsFaulted;
        }

        public void Register(IApiRepository repository)
        {
            repository.Register("InitiateRescan", DoRefreshAll);
            repository.Register("GetAllInstrumentsSnapshot", DoGetPublicInstrumentsSnapshot);
        }
    }
}
