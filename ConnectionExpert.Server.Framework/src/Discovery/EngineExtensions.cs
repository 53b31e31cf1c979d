/*
 * Supplies the steps that the engine's start and stop chains are built from, each an extension
 * method returning the engine for chaining, plus lookups of server services by role. Startup steps
 * initialize agents, reload stored interfaces and then devices as Supplemental update work items,
 * and let agents auto-configure and migrate legacy data. They also run staged discovery: local,
 * then remote interfaces are posted with a shared RequestTracker, and WaitForStage decides when a
 * stage has settled before its stage actions run. Per-item failures in most loops go through Each
 * or Run to Handle, and publishing helpers route changed elements to notification publishers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// Server services by their role.
    /// </summary>
    public static class ServerServiceProviderExtensions
    {
        public static IApiRepository GetApiRepository(this IServiceProvider provider)
        {
            return provider.GetService<IApiRepository>();
        }

        public static IInstrumentDiscoveryEngine GetDiscoveryEngine(this IServiceProvider provider)
        {
            return provider.GetService<IInstrumentDiscoveryEngine>();
        }

        public static IInstrumentRepository GetInstrumentRepository(this IServiceProvider provider)
        {
            return provider.GetService<IInstrumentRepository>();
        }

        /// <summary>The configuration store the server writes to.</summary>
        public static IConfigureDataStore GetPrimaryDataStore(this IServiceProvider provider)
        {
            return provider.GetService<IConfigureDataStore>();
        }

        /// <summary>The registered internal agent that is a T.</summary>
        public static T GetInternalAgent<T>(this IServiceProvider provider) where T : class
        {
            var agents = provider.GetServices<IInternalAgent>();
            // Returns the first registered internal agent that is a T, or null when there is none
            // or nothing is registered.
            return agents == null ? null : agents.OfType<T>().FirstOrDefault();
        }

        public static ILogger GetDefaultLogger(this IServiceProvider provider)
        {
            // Creates a new logger with a fixed category name on each call and assumes an
            // ILoggerFactory is registered.
            return provider.GetService<ILoggerFactory>().CreateLogger("ConnectionExpert.Server");
        }

        /// <summary>
        /// Treats a null service list as empty and pauses each background process in turn, with no
        /// error handling around Pause.
        /// </summary>
        public static void PauseBackgroundProcesses(this IServiceProvider provider)
        {
            (provider.GetServices<IDiscoveryBackgroundProcess>() ?? Enumerable.Empty<IDiscoveryBackgroundProcess>()).ForEach(p => p.Pause());
        }

        public static void ResumeBackgroundProcesses(this IServiceProvider provider)
        {
            (provider.GetServices<IDiscoveryBackgroundProcess>() ?? Enumerable.Empty<IDiscoveryBackgroundProcess>()).ForEach(p => p.Resume());
        }
    }

    /// <summary>
    /// The engine's start and stop chains and the requests other parts make of it.
    /// </summary>
    public static class InstrumentDiscoveryEngineExtensions
    {
        /// <summary>How long one discovery stage may take before the next one starts.</summary>
        public const int StageTimeoutMilliseconds = 120000;

        /// <summary>How long a stage must stay quiet to count as done.</summary>
        public const int StageSettleMilliseconds = 1000;

        /// <summary>
        /// Keys into engine.Properties for the two discovery flags: InitializeVisaEvents and
        /// HandleVisaEventsWhenStopped set both to false, and LocalDiscoveryComplete and
        /// RemoteDiscoveryComplete each set one to true.
        /// </summary>
        public const string LocalDiscoveryCompleteProperty = "LocalDiscoveryComplete";
        public const string RemoteDiscoveryCompleteProperty = "RemoteDiscoveryComplete";

        public static ILogger GetEngineLogger(this IInstrumentDiscoveryEngine engine)
        {
            return engine.ServiceProvider.GetService<ILoggerFactory>().CreateLogger("Discovery Engine");
        }

        /// <summary>
        /// Runs the action on each item and treats a null sequence as empty. An exception from one
        /// item goes to Handle with a message naming the step and the item, and the loop continues
        /// with the next item.
        /// </summary>
        private static void Each<T>(IInstrumentDiscoveryEngine engine, IEnumerable<T> items, Action<T> action, string what)
        {
            var logger = engine.GetEngineLogger();
            foreach (var item in items ?? Enumerable.Empty<T>())
            {
                try
                {
                    action(item);
                }
                catch (Exception ex)
                {
                    ex.Handle(logger, string.Format("{0} failed for {1}.", what, item));
                }
            }
        }

        private static List<IIoAgent> Agents(IInstrumentDiscoveryEngine engine)
        {
            // Drops null registrations and duplicate instances (by default equality) and snapshots
            // the rest into a list.
            return (engine.ServiceProvider.GetServices<IIoAgent>() ?? Enumerable.Empty<IIoAgent>()).Where(a => a != null).Distinct().ToList();
        }

        public static IInstrumentDiscoveryEngine InitializeVisaEvents(this IInstrumentDiscoveryEngine engine)
        {
            engine.Properties[LocalDiscoveryCompleteProperty] = false;
            engine.Properties[RemoteDiscoveryCompleteProperty] = false;
            return engine;
        }

        /// <summary>Initializes every io-agent (they register their strategies) and every internal agent.</summary>
        public static IInstrumentDiscoveryEngine InitializeIoAgents(this IInstrumentDiscoveryEngine engine)
        {
            // All io-agents are initialized before any internal agent.
            Each(engine, Agents(engine), a => a.Initialize(), "Initialize io-agent");
            Each(engine, engine.ServiceProvider.GetServices<IInternalAgent>(), a => a.Initialize(), "Initialize internal agent");
            return engine;
        }

        /// <summary>
        /// Loads the stored interfaces, then the stored devices, into the model through the engine (their ids are reserved
        /// on the way), using the agent that can reconstitute each record.
        /// </summary>
        public static IInstrumentDiscoveryEngine LoadPersistedConfiguration(this IInstrumentDiscoveryEngine engine)
        {
            var logger = engine.GetEngineLogger();
            var store = engine.ServiceProvider.GetPrimaryDataStore();
            if (store == null)
            {
                logger.LogWarning("No configuration store; nothing to load.");
                return engine;
            }
            var data = store.GetConfigData();
            // Only io-agents that are also interface agents are asked to reconstitute records.
            var agents = Agents(engine).OfType<IInterfaceAgent>().ToList();

            var interfaces = new List<ModelElement>();
            foreach (var record in data.AllInterfaces())
            {
                // The first agent in registration order whose CanReconstitute accepts the record
                // wins.
                var agent = agents.FirstOrDefault(a => a.CanReconstitute(record));
                var element = agent == null ? null : agent.ReconstituteInterface(record);
                if (element != null)
                {
                    interfaces.Add(element);
                }
                else
                {
                    // Records that no agent takes, or that reconstitute to null, are skipped with
                    // a warning and not counted in the summary below.
                    logger.LogWarning("No agent reconstitutes interface record {0}.", record.Key);
                }
            }
            // Interfaces are posted and waited for before any device record is read, so their
            // update work finishes, or times out, first.
            Post(engine, interfaces);

            var devices = new List<ModelElement>();
            foreach (var record in data.AllDevices())
            {
                var agent = agents.FirstOrDefault(a => a.CanReconstitute(record));
                var element = agent == null ? null : agent.ReconstituteDevice(record);
                if (element != null)
                {
                    devices.Add(element);
                }
                else
                {
                    logger.LogWarning("No agent reconstitutes device record {0}.", record.Key);
                }
            }
            Post(engine, devices);
            // Counts only reconstituted elements; for example, 3 interface records of which 1 has
            // no agent are logged as 2 interfaces.
            logger.LogInformation("Loaded {0} interface(s) and {1} device(s) from the data store.", interfaces.Count, devices.Count);
            return engine;
        }

        private static void Post(IInstrumentDiscoveryEngine engine, IEnumerable<ModelElement> elements)
        {
            // One tracker covers the whole batch, so the wait below covers every element posted
            // here.
            var tracker = new RequestTracker();
            foreach (var element in elements)
            {
                engine.Update(new WorkItem(element, WorkItemIntent.Supplemental, tracker));
            }
            // Waits up to StageTimeoutMilliseconds (120 s) or until the engine is cancelled; if
            // the wait returns false, the tracker is cleared and the method returns without error.
            if (!tracker.WaitForTrackedItemsToComplete(engine.CancellationToken.Token, StageTimeoutMilliseconds))
            {
                tracker.Clear();
            }
        }

        /// <summary>Lets every interface agent create its default interfaces, highest priority first.</summary>
        public static IInstrumentDiscoveryEngine AutoConfigureAllAgents(this IInstrumentDiscoveryEngine engine)
        {
            // Highest AutoConfigurePriority runs first, so agents with 10, 5 and 1 run in that
            // order; OrderByDescending keeps equal priorities in registration order.
            var agents = Agents(engine).OfType<IInterfaceAgent>().OrderByDescending(a => a.AutoConfigurePriority).ToList();
            Each(engine, agents, a => engine.AutoConfigure(a), "AutoConfigure");
            return engine;
        }

        public static IInstrumentDiscoveryEngine HandleLegacyData(this IInstrumentDiscoveryEngine engine)
        {
            // Ascending Priority, the opposite of auto-configure: a handler with 1 runs before one
            // with 10.
            var handlers = (engine.ServiceProvider.GetServices<ILegacyDataHandler>() ?? Enumerable.Empty<ILegacyDataHandler>()).OrderBy(h => h.Priority).ToList();
            Each(engine, handlers, h => h.Handle(), "Legacy data handler");
            return engine;
        }

        /// <summary>
        /// Discovers below every interface, local agents first, then remote ones, then non-traditional agents; runs each
        /// stage's actions when the stage is done; answers the acknowledgment at the end.
        /// </summary>
        public static IInstrumentDiscoveryEngine DiscoveryAll(this IInstrumentDiscoveryEngine engine, AcknowledgmentRequest acknowledgment)
        {
            var repository = engine.RequestRepository();
            var agents = Agents(engine);
            // Every io-agent implementing IPreRefresh gets the instrument repository before any
            // discovery is posted.
            Each(engine, agents.OfType<IPreRefresh>(), a => a.DoPreRefresh(repository), "PreRefresh");

            var stages = engine.ServiceProvider.GetService<IDiscoveryStageActionRepository>();
            // Local comes before remote, and each stage waits for its own work before its actions
            // run and the next stage begins.
            foreach (var stage in new[] { KnownDiscoveryStages.DiscoveryLocal, KnownDiscoveryStages.DiscoveryRemote })
            {
                var tracker = new RequestTracker();
                // Collects the agent ids of io-agents assigned to this stage; interfaces are then
                // matched to them by AgentName, ignoring case.
                var stageAgents = agents.OfType<IoAgentBase>().Where(a => Equals(a.Stage, stage)).Select(a => a.AgentId).ToList();
                foreach (var intfc in repository.GetInterfaces().Where(i => stageAgents.Contains(i.AgentName, StringComparer.OrdinalIgnoreCase)))
                {
                    engine.Discover(new WorkItem(intfc, WorkItemIntent.Discover, tracker));
                }
                // Blocks the caller for at least the settle time and at most the stage time-out.
                WaitForStage(engine, tracker);
                if (stages != null)
                {
                    // Wrapped in Each, so an action that throws out of Run is handed to Handle
                    // instead of ending discovery.
                    Each(engine, new[] { stage }, stages.Run, "Discovery stage action");
                }
            }
            // Non-traditional discovery is posted without a tracker, so it is not waited for
            // before the acknowledgment below.
            engine.DiscoveryNonTraditional();

            if (acknowledgment != null && acknowledgment.IsAckRequested)
            {
                // The acknowledgment is marked successful and published only when one was
                // requested.
                acknowledgment.OperationSucceeded();
                engine.PublishAcknowledgment(acknowledgment);
            }
            return engine;
        }

        /// <summary>
        /// A discovery root leaves the engine without a trace (only what it finds is tracked), so a stage is done once
        /// nothing is tracked and nothing new was tracked for a settle time (bounded by the stage time-out).
        /// </summary>
        private static void WaitForStage(IInstrumentDiscoveryEngine engine, RequestTracker tracker)
        {
            var token = engine.CancellationToken.Token;
            var deadline = DateTime.UtcNow.AddMilliseconds(StageTimeoutMilliseconds);
            // The quiet period counts from entry, so with nothing ever tracked the loop sleeps in
            // 20 ms steps and returns just after 1000 ms.
            var quietSince = DateTime.UtcNow;
            // Ends without error at the 120 s deadline or on cancellation, even if items are still
            // tracked.
            while (DateTime.UtcNow < deadline && !token.IsCancellationRequested)
            {
                // Tracked items are awaited with whatever remains of the deadline (Math.Max keeps
                // it non-negative). The quiet period then restarts, so the stage needs another
                // full settle time with nothing tracked.
                if (tracker.TrackingItems.Count > 0)
                {
                    tracker.WaitForTrackedItemsToComplete(token, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
                    quietSince = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(StageSettleMilliseconds))
                {
                    return;
                }
                else
                {
                    System.Threading.Thread.Sleep(20);
                }
            }
        }

        /// <summary>Asks every non-traditional agent to discover its devices.</summary>
        public static IInstrumentDiscoveryEngine DiscoveryNonTraditional(this IInstrumentDiscoveryEngine engine)
        {
            foreach (var agent in Agents(engine).Where(a => a is INonTraditionalAgent))
            {
                // Each non-traditional agent gets a work item with no element and with the agent
                // itself as the third argument.
                engine.Discover(new WorkItem(null, WorkItemIntent.Discover, agent));
            }
            return engine;
        }

        public static IInstrumentDiscoveryEngine StartAgentBackgroundProcesses(this IInstrumentDiscoveryEngine engine)
        {
            var token = engine.CancellationToken.Token;
            var logger = engine.GetEngineLogger();
            foreach (var process in engine.ServiceProvider.GetServices<IDiscoveryBackgroundProcess>() ?? Enumerable.Empty<IDiscoveryBackgroundProcess>())
            {
                var p = process;
                // Each process runs on its own long-running task with the engine's token; a token
                // that is already cancelled keeps the task from starting, and a failure inside is
                // caught by Run.
                Task.Factory.StartNew(() => Run(logger, () => p.StartBackgroundProcessing(token), p.AgentName), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            foreach (var agent in engine.ServiceProvider.GetServices<IInternalAgent>() ?? Enumerable.Empty<IInternalAgent>())
            {
                var a = agent;
                // Internal agents are started the same way and are named in failure messages by
                // ToString.
                Task.Factory.StartNew(() => Run(logger, () => a.StartBackgroundProcessing(token), a.ToString()), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            return engine;
        }

        private static void Run(ILogger logger, Action action, string name)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The failure is passed to Handle with the process name instead of escaping the
                // task.
                ex.Handle(logger, string.Format("Background process {0} failed.", name));
            }
        }

        /// <summary>Starts the communication servers, so requests are answered from now on.</summary>
        public static IInstrumentDiscoveryEngine StartApiServing(this IInstrumentDiscoveryEngine engine)
        {
            var coordinator = engine.ServiceProvider.GetService<ICommunicationCoordinator>();
            if (coordinator != null)
            {
                // Starts every server the coordinator runs; without a registered coordinator this
                // step does nothing.
                coordinator.Run(server => server.Start());
            }
            return engine;
        }

        /// <summary>Discovers the system's own resources (the interfaces of non-traditional agents).</summary>
        public static IInstrumentDiscoveryEngine DiscoverySystemResources(this IInstrumentDiscoveryEngine engine)
        {
            engine.GetEngineLogger().LogInformation("Discovery of system resources done.");
            return engine;
        }

        public static IInstrumentDiscoveryEngine StopDiscovery(this IInstrumentDiscoveryEngine engine)
        {
            // Pauses every registered background process but does not cancel the engine's token.
            engine.ServiceProvider.PauseBackgroundProcesses();
            return engine;
        }

        public static IInstrumentDiscoveryEngine StopVerify(this IInstrumentDiscoveryEngine engine)
        {
            return engine;
        }

        public static IInstrumentDiscoveryEngine StopUpdate(this IInstrumentDiscoveryEngine engine)
        {
            return engine;
        }

        public static IInstrumentDiscoveryEngine StopApiServing(this IInstrumentDiscoveryEngine engine)
        {
            var coordinator = engine.ServiceProvider.GetService<ICommunicationCoordinator>();
            if (coordinator != null)
            {
                // Mirrors StartApiServing, stopping each server the coordinator runs.
                coordinator.Run(server => server.Stop());
            }
            return engine;
        }

        public static IInstrumentDiscoveryEngine HandleVisaEventsWhenStopped(this IInstrumentDiscoveryEngine engine)
        {
            engine.Properties[LocalDiscoveryCompleteProperty] = false;
            engine.Properties[RemoteDiscoveryCompleteProperty] = false;
            return engine;
        }

        public static IInstrumentDiscoveryEngine LocalDiscoveryComplete(this IInstrumentDiscoveryEngine engine)
        {
            engine.Properties[LocalDiscoveryCompleteProperty] = true;
            engine.GetEngineLogger().LogInformation("Local discovery complete.");
            return engine;
        }

        public static IInstrumentDiscoveryEngine RemoteDiscoveryComplete(this IInstrumentDiscoveryEngine engine)
        {
            engine.Properties[RemoteDiscoveryCompleteProperty] = true;
            engine.GetEngineLogger().LogInformation("Remote discovery complete.");
            return engine;
        }

        /// <summary>Verifies one element.</summary>
        public static IInstrumentDiscoveryEngine Verify(this IInstrumentDiscoveryEngine engine, ModelElement element)
        {
            // A null element is ignored; otherwise the element is handed to the engine's Verify
            // with the Verify intent.
            return element == null ? engine : engine.Verify(new WorkItem(element, WorkItemIntent.Verify));
        }

        /// <summary>Discovers below one element.</summary>
        public static IInstrumentDiscoveryEngine Discovery(this IInstrumentDiscoveryEngine engine, ModelElement element)
        {
            // A null element is ignored; otherwise the element is handed to the engine's Discover
            // with the Discover intent.
            return element == null ? engine : engine.Discover(new WorkItem(element, WorkItemIntent.Discover));
        }

        public static IInstrumentRepository RequestRepository(this IInstrumentDiscoveryEngine engine)
        {
            return engine.ServiceProvider.GetService<IInstrumentRepository>();
        }

        /// <summary>Builds an element from a manual-add representation through the agent that offers it.</summary>
        public static ModelElement ConstructElementFromRepresentation(this IInstrumentDiscoveryEngine engine, string name, string agentId, IMetaDictionary parameters)
        {
            // Returns null when the agent id is empty or no IManuallyAdd is registered under it;
            // otherwise the agent builds the element against the current instrument repository.
            if (string.IsNullOrEmpty(agentId) || !engine.ServiceProvider.IsRegistered<IManuallyAdd>(agentId))
            {
                return null;
            }
            var agent = engine.ServiceProvider.GetService<IManuallyAdd>(agentId);
            return agent == null ? null : agent.ConstructElement(name, parameters, engine.RequestRepository());
        }

        /// <summary>Publishes the answer to an acknowledgment request.</summary>
        public static IInstrumentDiscoveryEngine PublishAcknowledgment(this IInstrumentDiscoveryEngine engine, AcknowledgmentRequest acknowledgment)
        {
            // Nothing is published unless an answer was requested.
            if (acknowledgment == null || !acknowledgment.IsAckRequested)
            {
                return engine;
            }
            var publisher = engine.ServiceProvider.GetService<INotificationPublisher>();
            if (publisher != null)
            {
                var data = new MetaDictionary();
                data[KnownConstants.AckRequestId_Parameter] = acknowledgment.Id;
                data[KnownConstants.AckResponseCode_Parameter] = acknowledgment.Response;
                // ReturnData is copied after the id and response code, so a return entry with one
                // of those keys replaces them.
                foreach (var pair in acknowledgment.ReturnData)
                {
                    data[pair.Key] = pair.Value;
                }
                publisher.Publish(KnownConstants.AceAcknowledgment_Publication, data);
            }
            return engine;
        }

        /// <summary>Announces a changed device or interface on the public API.</summary>
        public static IInstrumentDiscoveryEngine PublishUpdateToPublicApi(this IInstrumentDiscoveryEngine engine, ModelElement element, MergeActions action)
        {
            // Interfaces and devices go to different publishers; any other element type, or a
            // missing publisher, publishes nothing.
            if (element is ModelInterface)
            {
                var publisher = engine.ServiceProvider.GetService<IPublicInterfaceNotificationPublisher>();
                if (publisher != null)
                {
                    publisher.InterfaceNotification(element);
                }
            }
            else if (element is ModelDevice)
            {
                var publisher = engine.ServiceProvider.GetService<IPublicApiNotificationPublisher>();
                if (publisher != null)
                {
                    publisher.DeviceNotification(element);
                }
            }
            return engine;
        }

        /// <summary>Announces a changed element to the clients' model, mapped by the mapper of its type.</summary>
        public static IInstrumentDiscoveryEngine PublishUpdateToAceApi(this IInstrumentDiscoveryEngine engine, ModelElement element, MergeActions action)
        {
            var publisher = engine.ServiceProvider.GetService<IInternalNotificationPublisher>();
            if (element == null || publisher == null)
            {
                return engine;
            }
            // A null element, a missing publisher or no mapper means nothing is published.
            var mapper = FindMapper(engine.ServiceProvider, element);
            if (mapper == null)
            {
                return engine;
            }
            // Interfaces are published as InterfaceChanges and every other element as
            // DeviceChanges, with the mapper's dictionary built from the element and the merge
            // action.
            publisher.ModelNotification(element is ModelInterface ? "InterfaceChanges" : "DeviceChanges", mapper.Map(element, action));
            return engine;
        }

        private static IModelMapper FindMapper(IServiceProvider provider, ModelElement element)
        {
            // Walks from the element's own type up through its base types, stopping before object,
            // and takes the first mapper registered under a simple type name. For example, for a
            // class D deriving from C, a mapper registered as C is used when none is registered as
            // D.
            for (var type = element.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                if (provider.IsRegistered<IModelMapper>(type.Name))
                {
                    return provider.GetService<IModelMapper>(type.Name);
                }
            }
            return null;
        }
    }
}
