/*
 * Defines the discovery engine's contracts and its shared building blocks. A context owns one
 * cancellation source and one scheduler pair. A dataflow-based processor base chains stages by
 * linking each source block to the next stage's target block. A lock-guarded registry holds
 * actions to run per discovery stage, and a store turns model elements into configuration records
 * through their agent. Save resolves the primary store and the element's named agent, builds a
 * ConfigureData and hands it to the add or update delegate; notification, legacy-migration and
 * event-signalling contracts are only declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// The discovery engine: a chain of processors that discovers, verifies and merges elements into the model.
    /// ConnectionExpert.Server.Components.Discovery's DefaultInstrumentDiscoveryEngine implements it.
    /// </summary>
    public interface IInstrumentDiscoveryEngine
    {
        IServiceProvider ServiceProvider { get; }
        CancellationTokenSource CancellationToken { get; }
        IDictionary<string, object> Properties { get; }
        IInstrumentDiscoveryEngine Start();
        IInstrumentDiscoveryEngine Stop();
        IInstrumentDiscoveryEngine AutoConfigure(IInterfaceAgent agent);
        IInstrumentDiscoveryEngine Discover(WorkItem item);
        IInstrumentDiscoveryEngine Update(WorkItem item);
        IInstrumentDiscoveryEngine Verify(WorkItem item);
    }

    /// <summary>
    /// What the processors share: services, the engine's cancellation and its schedulers.
    /// </summary>
    public interface IInstrumentDiscoveryContext
    {
        IServiceProvider ServiceProvider { get; }
        CancellationTokenSource CancellationToken { get; }
        ConcurrentExclusiveSchedulerPair TaskSchedulers { get; }
    }

    public class DefaultInstrumentDiscoveryContext : IInstrumentDiscoveryContext
    {
        public DefaultInstrumentDiscoveryContext(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
            // Each context makes its own cancellation source and scheduler pair, so processors
            // that share one context are cancelled together and schedule on the same pair.
            CancellationToken = new CancellationTokenSource();
            TaskSchedulers = new ConcurrentExclusiveSchedulerPair();
        }

        public IServiceProvider ServiceProvider { get; }

        public CancellationTokenSource CancellationToken { get; }

        public ConcurrentExclusiveSchedulerPair TaskSchedulers { get; }
    }

    /// <summary>One stage of the engine's chain.</summary>
    public interface IInstrumentDiscoveryProcessor
    {
        ITargetBlock<WorkItem> WorkingBlock { get; }
        IInstrumentDiscoveryProcessor LinkTo(IInstrumentDiscoveryProcessor processor);
        bool Post(WorkItem item);
        void Complete();
    }

    public interface IDiscoveryProcessor : IInstrumentDiscoveryProcessor { }

    public interface IVerifyProcessor : IInstrumentDiscoveryProcessor { }

    public interface IModelUpdateProcessor : IInstrumentDiscoveryProcessor { }

    public interface IUpdatePostProcessor : IInstrumentDiscoveryProcessor { }

    public interface IRawInstrumentUpdateProcessor : IInstrumentDiscoveryProcessor { }

    /// <summary>
    /// Base of the processors: a target block items are posted to and, for all but the last stage, a source block
    /// linked to the next stage. Items a stage drops (null) go nowhere.
    /// </summary>
    public abstract class InstrumentDiscoveryProcessor : IInstrumentDiscoveryProcessor
    {
        /// <summary>
        /// Derived classes assign this; Post and Complete use it without a null check, so it must
        /// be set before either is called.
        /// </summary>
        public ITargetBlock<WorkItem> WorkingBlock { get; protected set; }

        /// <summary>
        /// Left null for the last stage, which LinkTo then rejects with an
        /// InvalidOperationException.
        /// </summary>
        public ISourceBlock<WorkItem> SourceBlock { get; protected set; }

        protected abstract void Initialize();

        public IInstrumentDiscoveryProcessor LinkTo(IInstrumentDiscoveryProcessor processor)
        {
            if (processor == null)
            {
                throw new ArgumentNullException(nameof(processor));
            }
            if (SourceBlock == null)
            {
                throw new InvalidOperationException(GetType().Name + " is the last stage and has no output.");
            }
            // Only non-null items go on to the next stage's working block.
            SourceBlock.LinkTo(processor.WorkingBlock, new DataflowLinkOptions(), item => item != null);
            // Catch-all link for whatever the filtered link refuses: in TPL Dataflow a message
            // that no linked target accepts stays at the head of the source's output and holds
            // back everything after it, so dropped null items are discarded here instead.
            SourceBlock.LinkTo(DataflowBlock.NullTarget<WorkItem>());
            // Returns the downstream processor, so a chain reads
            // first.LinkTo(second).LinkTo(third).
            return processor;
        }

        public bool Post(WorkItem item)
        {
            // Returns false when the block declines the item, for example after Complete has been
            // called.
            return WorkingBlock.Post(item);
        }

        public void Complete()
        {
            // Completes only this stage's target block; the links are made with default
            // DataflowLinkOptions, which do not propagate completion to the next stage.
            WorkingBlock.Complete();
        }
    }

    /// <summary>Actions run when a discovery stage has finished.</summary>
    public interface IDiscoveryStageActionRepository
    {
        void Register(DiscoveryStage stage, Action action);
        void Run(DiscoveryStage stage);
    }

    public class DefaultDiscoveryStageActionRepository : IDiscoveryStageActionRepository
    {
        /// <summary>
        /// Actions per stage in registration order, guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<DiscoveryStage, List<Action>> mActions = new Dictionary<DiscoveryStage, List<Action>>();

        public void Register(DiscoveryStage stage, Action action)
        {
            lock (mActions)
            {
                List<Action> list;
                if (!mActions.TryGetValue(stage, out list))
                {
                    mActions[stage] = list = new List<Action>();
                }
                list.Add(action);
            }
        }

        public void Run(DiscoveryStage stage)
        {
            List<Action> list;
            lock (mActions)
            {
                // Copies the list under the lock, so Register calls from other threads cannot
                // change it while the actions run outside the lock; an unknown stage yields an
                // empty list.
                list = mActions.TryGetValue(stage, out list) ? list.ToList() : new List<Action>();
            }
            // Runs in registration order on the caller's thread; an action that throws stops the
            // remaining ones and the exception reaches the caller.
            list.ForEach(a => a());
        }
    }

    /// <summary>Persists the elements the model update commits.</summary>
    public interface IInstrumentStore
    {
        void AddNewElementToDataStore(ModelElement element);
        void UpdateElementInDataStore(ModelElement element);
        void DeleteElementFromDataStore(IInstrumentRepository removed);
    }

    /// <summary>
    /// Writes elements to the primary configuration store through their agent's record representation.
    /// </summary>
    public class DefaultInstrumentStore : IInstrumentStore
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        public DefaultInstrumentStore(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mLogger = loggerFactory.CreateLogger<DefaultInstrumentStore>();
        }

        public void AddNewElementToDataStore(ModelElement element)
        {
            Save(element, (store, data) => store.AddConfigData(data));
        }

        public void UpdateElementInDataStore(ModelElement element)
        {
            Save(element, (store, data) => store.UpdateConfigData(data));
        }

        public void DeleteElementFromDataStore(IInstrumentRepository removed)
        {
            // Nothing happens without a primary store or without a removed set.
            var store = mServiceProvider.GetPrimaryDataStore();
            if (store == null || removed == null)
            {
                return;
            }
            foreach (var element in removed.All())
            {
                // Each deletion is tried on its own, keyed by PersistentId, so one failure does
                // not stop the rest.
                try
                {
                    store.DeleteConfigElement(element.PersistentId);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger, string.Format("Unable to delete {0} from the data store.", element.VisaName));
                }
            }
        }

        private void Save(ModelElement element, Action<IConfigureDataStore, ConfigureData> write)
        {
            var store = mServiceProvider.GetPrimaryDataStore();
            // Returns quietly without a primary store, for a null element, or when the element has
            // no agent name or no agent is registered under that name.
            if (element == null || store == null || string.IsNullOrEmpty(element.AgentName)
                || !mServiceProvider.IsRegistered<IInterfaceAgent>(element.AgentName))
            {
                return;
            }
            try
            {
                var agent = mServiceProvider.GetService<IInterfaceAgent>(element.AgentName);
                var data = new ConfigureData();
                var intfc = element as ModelInterface;
                var device = element as ModelDevice;
                if (intfc != null)
                {
                    // The agent decides the record's shape; a null record means nothing is
                    // written.
                    var record = agent.CreateInterfaceRepresentation(intfc);
                    if (record == null)
                    {
                        return;
                    }
                    data.AddInterface(record.Key, record);
                    // Maps the interface's driver name to its agent only when the interface has a
                    // driver name.
                    if (!string.IsNullOrEmpty(intfc.TulipDriverName))
                    {
                        data.AddConfigAgentMapping(intfc.TulipDriverName, agent.AgentName);
                    }
                }
                else if (device != null)
                {
                    var record = agent.CreateDeviceRepresentation(device);
                    if (record == null)
                    {
                        return;
                    }
                    // The record's key is overwritten with the device's own PersistentId, and that
                    // same value is the key it is added under.
                    data.AddDevice(record.Key = device.PersistentId, record); // agents build the record with their parent id
                }
                // The store is reached only here, so an early return above leaves it untouched.
                write(store, data);
            }
            catch (Exception ex)
            {
                // Failures from the agent or the store are caught and passed to Handle with a
                // message naming the element's VisaName.
                ex.Handle(mLogger, string.Format("Unable to store {0}.", element.VisaName));
            }
        }
    }

    /// <summary>Migrates data of older versions once the model is loaded.</summary>
    public interface ILegacyDataHandler
    {
        /// <summary>
        /// HandleLegacyData in the engine extensions runs handlers in ascending Priority order.
        /// </summary>
        int Priority { get; }
        void Handle();
    }

    public enum ServerEventAction
    {
        Set,
        Reset,
    }

    /// <summary>Signals named system events to other processes.</summary>
    public interface IServerEventNotifier
    {
        bool Notify(ServerEventAction action, string eventName);
    }

    /// <summary>Buffered notifications (ConnectionExpert.Server's Buffer* classes implement them).</summary>
    public interface IInternalNotificationPublisher
    {
        void ModelNotification(string name, IMetaDictionary data);
    }

    public interface IPublicApiNotificationPublisher
    {
        void DeviceNotification(ModelElement element);
    }

    public interface IPublicInterfaceNotificationPublisher
    {
        void InterfaceNotification(ModelElement model);
    }
}
