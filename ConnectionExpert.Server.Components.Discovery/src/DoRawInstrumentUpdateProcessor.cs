/*
 * Runs each discovery work item through one dataflow transform block that applies a device merge
 * action to the raw instrument repository and publishes the resulting instrument to the public
 * API. The constructor takes the favorite service and service provider from the context. It builds
 * the block on the context's exclusive scheduler before calling Initialize, which hands that block
 * to the base processor as both WorkingBlock and SourceBlock. For each device, the block picks the
 * repository call from the action and turns the action into Update when the repository reports an
 * update. It then refreshes favorite connections and packages, notifies clients and passes the
 * inner item downstream.
 */
namespace ConnectionExpert.Server.Components.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks.Dataflow;
    using Connectivity.Common;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Definition of the <see cref="DoRawInstrumentUpdateProcessor"/> class.
    /// </summary>
    public class DoRawInstrumentUpdateProcessor : InstrumentDiscoveryProcessor, IRawInstrumentUpdateProcessor
    {
        /// <summary>
        /// The block that does all per-item work, created once in the constructor and given to the
        /// base class by Initialize.
        /// </summary>
        private readonly TransformBlock<WorkItem, WorkItem> mWorkingBlock;
        private readonly IInstrumentDiscoveryContext mContext;
        private readonly IRawInstrumentRepository mInstrumentRepository;
        private readonly ILogger mLogger;
        /// <summary>
        /// Passed to each built instrument when its favorite connection is refreshed.
        /// </summary>
        private readonly IInstrumentFavoriteService mFavoriteService;
        private readonly IAliasRepository mAliasRepository;
        /// <summary>
        /// The context's own provider, passed to UpdatePackages for each built instrument.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="DoRawInstrumentUpdateProcessor"/> class.
        /// </summary>
        /// <param name="context"> The instrument discovery context.</param>
        /// <param name="instrumentRepository"> The instrument repository.</param>
        /// <param name="loggerFactory"> The logger factory.</param>
        public DoRawInstrumentUpdateProcessor(
            IInstrumentDiscoveryContext context,
            IRawInstrumentRepository instrumentRepository,
            ILoggerFactory loggerFactory)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (instrumentRepository == null)
            {
                throw new ArgumentNullException(nameof(instrumentRepository));
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this.mContext = context;
            this.mInstrumentRepository = instrumentRepository;
            this.mLogger = loggerFactory.CreateLogger<IRawInstrumentUpdateProcessor>();
            this.mFavoriteService = context.ServiceProvider.GetService<IInstrumentFavoriteService>();
            this.mAliasRepository = context.ServiceProvider.GetService<IAliasRepository>();
            this.mServiceProvider = context.ServiceProvider;
            // The block must exist before Initialize runs, because Initialize copies this field
            // into WorkingBlock and SourceBlock.
            this.mWorkingBlock = this.CreateWorkingBlock(context);

            this.Initialize();
        }

        /// <summary>
        /// Gets the instrument update processing block.
        /// </summary>
        public TransformBlock<WorkItem, WorkItem> ProcessingBlock => this.mWorkingBlock;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        protected override void Initialize()
        {
            this.mLogger.LogInformation("Initializing instrument update processor");
            // One block serves as both the target that receives items and the source that links on
            // to the next stage.
            this.WorkingBlock = this.mWorkingBlock;
            this.SourceBlock = this.mWorkingBlock;
            this.mLogger.LogInformation("Initialized instrument update processor");
        }

        /// <summary>
        /// Creates the actual <see cref="TransformBlock{TInput, TOutput}"/>.
        /// </summary>
        /// <param name="context"> The execution context.</param>
        /// <returns>
        /// A new instance of a transform block.
        /// </returns>
        private TransformBlock<WorkItem, WorkItem> CreateWorkingBlock(IInstrumentDiscoveryContext context)
        {
            Func<WorkItem, WorkItem> op = (workItem) =>
            {
                if (workItem == null)
                {
                    // A null input becomes a null output message.
                    return null;
                }

                // Only an ActionWorkItem carries an action; any other item is logged further down
                // and yields null, because wa is null at the return.
                var wa = workItem as ActionWorkItem;
                if (wa != null)
                {
                    var action = wa.Action;
                    var workingItem = wa.Item;

                    try
                    {
                        this.mLogger.LogDebug($"Start build instrument with {workingItem?.Element}");
                        var notifyList = new List<RawInstrumentModel>();

                        // Only elements that are a ModelDevice touch the repository; other
                        // elements skip straight to the closing log and are still passed on.
                        var dev = workingItem?.Element as ModelDevice;
                        if (dev != null)
                        {
                            RawInstrumentModel instr = null;
                            bool instrumentUpdated;
                            // Add and Update both call AddOrUpdateAddress, and Remove and
                            // RemoveValidate both call RemoveOrUpdateAddress. When the repository
                            // reports instrumentUpdated, the action becomes Update. For example, a
                            // Remove with instrumentUpdated true is published as Update and with
                            // false stays Remove, while an Update with false is published as Add.
                            // Any other action leaves instr null, so it is only logged.
                            switch (action)
                            {
                                case MergeActions.Add:
                                    instr = this.mInstrumentRepository.AddOrUpdateAddress(dev, out instrumentUpdated);
                                    action = instrumentUpdated ? MergeActions.Update : MergeActions.Add;
                                    break;

                                case MergeActions.RemoveValidate:
                                    instr = this.mInstrumentRepository.RemoveOrUpdateAddress(dev, out instrumentUpdated);
                                    action = instrumentUpdated ? MergeActions.Update : MergeActions.RemoveValidate;
                                    break;

                                case MergeActions.Remove:
                                    instr = this.mInstrumentRepository.RemoveOrUpdateAddress(dev, out instrumentUpdated);
                                    action = instrumentUpdated ? MergeActions.Update : MergeActions.Remove;
                                    break;

                                case MergeActions.Update:
                                    instr = this.mInstrumentRepository.AddOrUpdateAddress(dev, out instrumentUpdated);
                                    action = instrumentUpdated ? MergeActions.Update : MergeActions.Add;
                                    break;
                            }

                            if (instr != null)
                            {
                                // The resolved action is stamped on the model before publishing,
                                // so clients see the action after the repository's result.
                                instr.SetAction(action);
                                // The instrument repository is looked up from the context for each
                                // item and is separate from the raw repository field.
                                var repo = context.ServiceProvider.GetService<IInstrumentRepository>();
                                instr.UpdateInstrumentFavoriteConnection(repo, this.mFavoriteService);
                                instr.UpdatePackages(this.mServiceProvider);
                                notifyList.Add(instr);
                                this.mLogger.LogDebug($"Instrument is built {instr.Model}.");
                            }
                            else
                            {
                                this.mLogger.LogInformation($"Didn't find the mapping instrument for {dev?.VisaName}.");
                            }

                            // The list holds at most one instrument per item, and publishing runs
                            // inside the try, so a failing publish lands in the catch below.
                            if (notifyList.Count > 0)
                            {
                                this.NotifyChanged(notifyList);
                            }
                        }

                        this.mLogger.LogDebug($"Instrument is built with {workingItem?.Element}");
                    }
                    catch (Exception ex)
                    {
                        var msg = $"Error trapped during {nameof(DoRawInstrumentUpdateProcessor)} of element {workingItem.Element.VisaName}. Error:\n{ex.Message} \r\n StackTrace:{ex.StackTrace}";
                        this.mLogger.LogError(msg);
                        // The error is logged and handled here rather than rethrown, so the inner
                        // item is still returned below.
                        ex.Handle(this.mLogger, msg);
                    }
                }
                else
                {
                    this.mLogger.LogInformation("The item is not correct type.");
                }

                // Downstream stages receive the wrapped inner item, not the ActionWorkItem; for
                // items of another type this is null.
                return wa?.Item;
            };

            // With default options the block handles one item at a time; it runs on the context's
            // exclusive scheduler and stops on the context's cancellation token.
            var result = new TransformBlock<WorkItem, WorkItem>(op, new ExecutionDataflowBlockOptions
            {
                CancellationToken = context.CancellationToken.Token,
                TaskScheduler = context.TaskSchedulers.ExclusiveScheduler,
            });
            return result;
        }

        /// <summary>
        /// Notifies all clients of the changed instrument.
        /// </summary>
        /// <param name="notifyList"> The changed instruments.</param>
        private void NotifyChanged(IEnumerable<RawInstrumentModel> notifyList)
        {
            // The engine is looked up on every call; when the lookup yields null, nothing is
            // published.
            var publicApiUpdateManager = this.mContext.ServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            if (publicApiUpdateManager != null)
            {
                this.mLogger.LogDebug("Notify clients instruments changed");
                foreach (var model in notifyList)
                {
                    publicApiUpdateManager.PublishUpdateToPublicApi(model);
                }

                this.mLogger.LogDebug("Instrument changes notified.");
            }
        }
    }
}
