/*
 * First stage of the pipeline: a TransformManyBlock that turns one discovery request into zero or
 * more WorkItems, one for each instrument element found. The strategy is the request's Agent when
 * it implements IDiscoveryStrategy, else the strategy registered under the element's AgentName;
 * with neither, the request yields nothing. Each output item is built from the request and carries
 * one found element, has no agent and is tracked. Exceptions are logged and produce no output.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks.Dataflow;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

#endregion

namespace ConnectionExpert.Server.Components.Discovery
{
    public sealed class DoDiscoveryProcessor : InstrumentDiscoveryProcessor, IDiscoveryProcessor
    {
        #region Private Data Members
        private readonly TransformManyBlock<WorkItem, WorkItem> mWorkingBlock;
        private readonly ILogger mLogger;
        #endregion Private Data Members

        #region Construction
        public DoDiscoveryProcessor(IInstrumentDiscoveryContext context, ILoggerFactory loggerFactory)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }
            mLogger = loggerFactory.CreateLogger<IDiscoveryProcessor>();
            // The block must exist before Initialize runs, because Initialize publishes it.
            mWorkingBlock = CreateWorkingBlock(context);
            Initialize();
        }
        #endregion Construction

        /// <summary>
        /// The processing block for this processor
        /// </summary>
        public TransformManyBlock<WorkItem, WorkItem> ProcessingBlock
        {
            get
            {
                return mWorkingBlock;
            }
        }

        #region Protected Interface
        protected override void Initialize()
        {
            // The Discovery Processor can be both target and source
            WorkingBlock = mWorkingBlock;
            // Exposing the same block as SourceBlock lets LinkTo forward the items it produces to
            // the next stage.
            SourceBlock = mWorkingBlock;
        }
        #endregion

        private TransformManyBlock<WorkItem, WorkItem> CreateWorkingBlock(IInstrumentDiscoveryContext context)
        {
            var transformManyBlock = new TransformManyBlock<WorkItem, WorkItem>(workItem =>
            {
                try
                {
                    // The repository is resolved for each request and passed to the strategy.
                    var repository = context.ServiceProvider.GetService<IInstrumentRepository>();
                    var result = new List<WorkItem>();
                    IEnumerable<ModelElement> elements = null;

                    IDiscoveryStrategy strategy = null;

                    // Check for INonTraditionalAgent's strategies first...
                    if (workItem.Agent != null)
                    {
                        // The as cast gives null when the agent does not implement
                        // IDiscoveryStrategy, which lets the element-based lookup below take over.
                        strategy = workItem.Agent as IDiscoveryStrategy;
                    }

                    // Existing, traditional model
                    if (strategy == null && workItem.Element != null)
                    {
                        var aName = workItem.Element.AgentName;
                        // Checking IsRegistered first leaves strategy null for agent names that
                        // have no registered strategy.
                        if (context.ServiceProvider.IsRegistered<IDiscoveryStrategy>(aName))
                        {
                            strategy = context.ServiceProvider.GetService<IDiscoveryStrategy>(aName);
                        }
                    }
                    if (strategy != null)
                    {
                        mLogger.LogInformation("Start discovery on {0}.", strategy);
                        // For a non-traditional agent, Element may be null and is passed to the
                        // strategy as it is.
                        elements = strategy.DoDiscovery(workItem.Element, repository);
                    }

                    // For example, an element whose AgentName is "A" logs "A", and an element-less
                    // request logs its agent's AgentId.
                    string agentNameOrId = workItem.Element != null ? workItem.Element.AgentName : workItem.Agent.AgentId;

                    if (elements != null)
                    {
                        mLogger.LogInformation("{0} do discovery and found {1} instruments.", agentNameOrId, elements.Count());
                        foreach (var element in elements)
                        {
                            mLogger.LogDebug("{0} {1}", element.AgentName, element.VisaName);
                            // The check uses continue, not break: once cancellation is requested,
                            // the remaining elements are still logged but none becomes a work
                            // item.
                            if (context.CancellationToken.IsCancellationRequested)
                            {
                                continue;
                            }
                            var op = new WorkItem(workItem);
                            op.Element = element;
                            // Clearing Agent leaves the new item carrying only the found element.
                            op.Agent = null;
                            // Each output item is tracked before it leaves the block.
                            op.AddTracking();
                            result.Add(op);
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    string message = string.Format("Error trapped during Discovery of element {0}. ",
                    workItem.Element != null ? workItem.Element.VisaName : workItem.Agent.AgentId);
                    ex.Handle(mLogger, message);
                    // TransformManyBlock treats a null result as no output, so a failed request
                    // sends nothing downstream.
                    return null;
                }
            },
            new ExecutionDataflowBlockOptions
            {
                CancellationToken = context.CancellationToken.Token,
                TaskScheduler = context.TaskSchedulers.ConcurrentScheduler,
                MaxDegreeOfParallelism = 15
            });
            // Up to 15 requests are discovered at once on the concurrent scheduler, and the block
            // stops when the context's token is cancelled.
            return transformManyBlock;
        }
    }
}
