namespace ConnectionExpert.Server.Components.Discovery
{
    using System;
    using System.Threading.Tasks.Dataflow;
    using Connectivity.Common;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Definition of the <see cref="UpdatePostProcessor"/> class.
    /// </summary>
    public class UpdatePostProcessor : InstrumentDiscoveryProcessor, IUpdatePostProcessor
    {
        private readonly TransformBlock<WorkItem, WorkItem> mWorkingBlock;
        private readonly ILogger mLogger;
        private readonly IInstrumentRepository mWorkingModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdatePostProcessor"/> class.
        /// </summary>
        /// <param name="context"> The managed discovery context.</param>
        /// <param name="workingModel"> The new model containing new and sitting elements.</param>
        /// <param name="loggerFactory"> The logger factory.</param>
        public UpdatePostProcessor(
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

            this.mLogger = loggerFactory.CreateLogger<IUpdatePostProcessor>();
            this.mWorkingModel = workingModel;
            this.mWorkingBlock = this.CreateWorkingBlock(context);
            this.Initialize();
        }

        /// <summary>
        /// Gets the <see cref="TransformBlock{TInput, TOutput}"/> for this instance.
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
        /// Creates the actual <see cref="TransformBlock{TInput, TOutput}"/>.
        /// </summary>
        /// <param name="context"> The execution context.</param>
        /// <returns>
        /// A new instance of a workitem block.
        /// </returns>
        private TransformBlock<WorkItem, WorkItem> CreateWorkingBlock(IInstrumentDiscoveryContext context)
        {
            Func<WorkItem, WorkItem> op = (workItem) =>
            {
                if (workItem == null)
                {
                    return workItem;
                }

                var w2 = workItem is ActionWorkItem awi ? awi.Item : workItem;
                var post = w2.Agent as IUpdatePost;
                if (post != null)
                {
                    this.mLogger.LogDebug($"Invoke post for agent: ${w2.Agent.AgentId}");
                    post.Post();
                }

                return workItem;
            };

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
