/*
 * Wraps a Dataflow BufferBlock of WorkItems so that a queue can sit between two discovery
 * processors. Items arrive through Post or from an upstream link. They are held until the
 * processor joined through LinkTo accepts them. LinkTo returns that downstream processor, so calls
 * can be chained, and Complete stops the buffer from taking new items.
 */
#region Using Directives

using System;
using System.Threading.Tasks.Dataflow;
using ConnectionExpert.Server.Framework;

#endregion

namespace ConnectionExpert.Server.Components.Discovery
{
    public class BufferProcessor : IInstrumentDiscoveryProcessor
    {
        #region  Private Data Members
        private readonly BufferBlock<WorkItem> mBufferBlock;
        #endregion 

        #region Construction

        public BufferProcessor(IInstrumentDiscoveryContext context)
        {
            // Cancellation token and scheduler come from the shared discovery context, so
            // cancelling the context's token source also ends this buffer; after forwarding 40
            // messages the block gives up its task so other blocks on the concurrent scheduler get
            // a turn.
            mBufferBlock = new BufferBlock<WorkItem>(new DataflowBlockOptions
            {
                CancellationToken = context.CancellationToken.Token,
                TaskScheduler = context.TaskSchedulers.ConcurrentScheduler,
                MaxMessagesPerTask = 40
            });
        }
        #endregion

        #region IInstrumentDiscoveryProcessor

        public ITargetBlock<WorkItem> WorkingBlock
        {
            get { return mBufferBlock; }
        }

        public void Complete()
        {
            mBufferBlock.Complete();
        }

		/// <summary>
		/// Connects this BufferBlock to the processor
		/// </summary>
		/// <returns>The processor that was linked to this one</returns>
        public IInstrumentDiscoveryProcessor LinkTo(IInstrumentDiscoveryProcessor processor)
        {
            if (processor == null)
            {
                throw new ArgumentNullException("processor");
            }
            // Linked with default link options, so completing this buffer does not complete the
            // downstream block.
            mBufferBlock.LinkTo(processor.WorkingBlock);
            return processor;
        }

        public bool Post(WorkItem item)
        {
            // Returns false when the block has been completed or cancelled and no longer accepts
            // items.
            return mBufferBlock.Post(item);
        }


        #endregion 
    }
}
