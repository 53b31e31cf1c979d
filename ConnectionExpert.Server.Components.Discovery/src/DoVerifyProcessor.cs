/*
 * Verifies discovery work items in a parallel dataflow block, using a verify strategy to check
 * each element against the working instrument repository and forwarding the verified element as a
 * new work item. The constructor builds the block before Initialize sets it as both WorkingBlock
 * and SourceBlock. Deleted elements pass through unchanged. A missing item or element, a missing
 * strategy or a null verification result becomes a null output. A failure drops the element from
 * the item's tracker, is logged and also yields null.
 */
namespace ConnectionExpert.Server.Components.Discovery
{
    using System;
    using System.Threading.Tasks.Dataflow;
    using Connectivity.Common;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Definition of the <see cref="DoVerifyProcessor"/> class.
    /// </summary>
    public sealed class DoVerifyProcessor : InstrumentDiscoveryProcessor, IVerifyProcessor
    {
        /// <summary>
        /// Built in the constructor; Initialize exposes it to the base class as source and target.
        /// </summary>
        private readonly TransformBlock<WorkItem, WorkItem> mWorkingBlock;
        private readonly ILogger mLogger;
        /// <summary>
        /// The repository every strategy verifies against, shared by up to 20 items running at
        /// once.
        /// </summary>
        private readonly IInstrumentRepository mWorkingModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="DoVerifyProcessor"/> class.
        /// </summary>
        /// <param name="context"> The managed discovery context.</param>
        /// <param name="workingModel"> The new model containing new and sitting elements.</param>
        /// <param name="loggerFactory"> The logger factory.</param>
        public DoVerifyProcessor(
            IInstrumentDiscoveryContext context,
            IInstrumentRepository workingModel,
            ILoggerFactory loggerFactory)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (workingModel == null)
            {
                throw new ArgumentNullException(nameof(workingModel));
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this.mLogger = loggerFactory.CreateLogger<IVerifyProcessor>();
            this.mWorkingModel = workingModel;
            this.mWorkingBlock = this.CreateWorkingBlock(context);
            this.Initialize();
        }

        /// <summary>
        /// Gets <see cref="TransformBlock{TInput, TOutput}"/> for this instance.
        /// </summary>
        public TransformBlock<WorkItem, WorkItem> ProcessingBlock => this.mWorkingBlock;

        /// <summary>
        /// Initializes the source and target blocks.
        /// </summary>
        protected override void Initialize()
        {
            this.WorkingBlock = this.mWorkingBlock;
            this.SourceBlock = this.mWorkingBlock;
        }

        /// <summary>
        /// Creates the actual <see cref="TransformBlock{TInput, TOutput}"/> for this instance.
        /// </summary>
        /// <param name="context"> The discovery context.</param>
        /// <returns>
        /// A new instance of <see cref="TransformBlock{TInput, TOutput}"/> for this instance.
        /// </returns>
        private TransformBlock<WorkItem, WorkItem> CreateWorkingBlock(IInstrumentDiscoveryContext context)
        {
            Func<WorkItem, WorkItem> op = (WorkItem workItem) =>
            {
                try
                {
                    if (workItem == null || workItem.Element == null)
                    {
                        return null;
                    }

                    // Deleted elements skip verification and go on exactly as they came.
                    if (workItem.Element.Deleted)
                    {
                        return workItem;
                    }

                    var agentName = workItem.Element.AgentName;
                    // The item's own agent is used when it implements IVerifyStrategy; otherwise a
                    // strategy is looked up by the element's agent name.
                    var agent = workItem.Agent as IVerifyStrategy;
                    if (agent == null)
                    {
                        agent = context.ServiceProvider.GetService<IVerifyStrategy>(agentName);
                    }

                    if (agent == null)
                    {
                        return null;
                    }

                    // The strategy returns the verified element, or null to drop the item.
                    var modelElement = agent.DoVerify(workItem.Element, this.mWorkingModel);
                    if (modelElement == null)
                    {
                        return null;
                    }

                    // The new item keeps the intent and tracker, carries the verified element, and
                    // holds the strategy as its agent when the strategy is also an IIoAgent, else
                    // null.
                    return new WorkItem(modelElement, workItem.Intent, agent as IIoAgent, workItem.Tracker);
                }
                catch (Exception ex)
                {
                    // On failure the element is removed from the tracker, since this item goes on
                    // only as a null output.
                    if (workItem.Tracker != null)
                    {
                        workItem.Tracker.RemoveTracking(workItem.Element);
                    }

                    var msg = string.Empty;
                    // A null element or empty VisaName gets the unnamed message; otherwise the
                    // message names the element.
                    if (workItem.Element == null || workItem.Element.VisaName.Length <= 0)
                    {
                        msg = $"Error trapped during verify of unnamed element. Error:\n{ex.Message}";
                    }
                    else
                    {
                        msg = $"Error trapped during verify of element {workItem.Element.VisaName}. Error:\n{ex.Message}";
                    }

                    ex.Handle(this.mLogger, msg);
                }

                // Reached only after a caught exception, because every path in the try returns.
                return null;
            };

            // Up to 20 items run at once on the context's concurrent scheduler, and the block
            // stops on the context's cancellation token.
            var result = new TransformBlock<WorkItem, WorkItem>(op, new ExecutionDataflowBlockOptions
            {
                CancellationToken = context.CancellationToken.Token,
                TaskScheduler = context.TaskSchedulers.ConcurrentScheduler,
                MaxDegreeOfParallelism = 20,
            });
            return result;
        }
    }
}
