/*
 * Final stage of the discovery chain: an ActionBlock that calls Release on each WorkItem it
 * receives and ignores null items. Up to 40 items are released at once on the context's concurrent
 * scheduler, and the block stops when the context's token is cancelled. Initialize then publishes
 * the block as WorkingBlock so upstream stages can link to it.
 */
using System;
using System.Threading.Tasks.Dataflow;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Discovery
{
	public class CleanUpProcessor : InstrumentDiscoveryProcessor
	{
        #region  Private Data Members
        private readonly ActionBlock<WorkItem> mWorkingBlock;
	    private readonly ILogger mLogger;
        #endregion 
        #region Construction
        public CleanUpProcessor(IInstrumentDiscoveryContext context, ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }
            mLogger = loggerFactory.CreateLogger<CleanUpProcessor>();
 
	    Action<WorkItem> action = workItem =>
	    {
	        if (workItem != null)
	        {
	            workItem.Release();
	        }
	    };
	    mWorkingBlock = new ActionBlock<WorkItem>(action, new ExecutionDataflowBlockOptions
	    {
	        CancellationToken = context.CancellationToken.Token,
	        TaskScheduler = context.TaskSchedulers.ConcurrentScheduler,
	        MaxDegreeOfParallelism = 40
	    }) ;
        // Must run after mWorkingBlock is assigned; called earlier, it would set WorkingBlock to
        // null.
        Initialize(); 
        }
        #endregion

        #region Protected IDiscoveryProcessor Interface
        protected override void Initialize()
		{
			WorkingBlock = mWorkingBlock;
		}
		#endregion Protected IDiscoveryProcessor Interface
	}
}
