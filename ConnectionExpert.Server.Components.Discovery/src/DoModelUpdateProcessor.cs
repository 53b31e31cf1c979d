#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Server.Framework;
using System.Threading.Tasks.Dataflow;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;


namespace ConnectionExpert.Server.Components.Discovery
{
    /// <summary>
    /// Implements the logic to merge states of model elements on completion of a DiscoveryElement's Discovery Procedure.
    /// </summary>
    public sealed class DoModelUpdateProcessor : InstrumentDiscoveryProcessor, IModelUpdateProcessor
    {
        /// <summary>
        /// signal that the element has failed or was deleted
        /// </summary>
        private const int FailedBit = 0x8;

        /// <summary>
        /// signal that the element is statically defined
        /// </summary>
        private const int StaticallyDefinedBit = 0x4;

        /// <summary>
        /// signal that the element is at our current level (it has the same PersistentId as another element in the repository)
        /// </summary>
        private const int SameRecordBit = 0x2;

        /// <summary>
        /// signal that the element is at our current level (it has the same signature [content based key] as another element in the repository)
        /// </summary>
        private const int EquivalentRecordBit = 0x1;


         /// <summary>
        /// Represents the dataflow block, which implements this classes domain logic.
        /// </summary>
        private readonly TransformBlock<WorkItem, WorkItem> mWorkingBlock;
        
        /// <summary>
        /// Instance of the logger object.
        /// </summary>
        private readonly ILogger mLogger;

        /// <summary>
        /// Logical Unit Manager to be used
        /// </summary>
        private readonly LUManager mLuManager;
        /// <summary>
        ///  VISA ID Manager to be used
        /// </summary>
        private readonly InterfaceIdManager mVisaIdManager;
        /// <summary>
        ///  SICL ID Manager to be used
        /// </summary>
        private readonly InterfaceIdManager mSiclIdManager;

        /// <summary>
        /// reference to set of IModelElementChangeListeners
        /// </summary>
        private readonly IEnumerable<IModelElementChangeListener> mModelElementListeners;

        private readonly IInstrumentDiscoveryContext mContext;
        private readonly IInstrumentSafeRepository mGoldModel;
        private readonly IInstrumentRepository mWorkingModel;
        private readonly IInstrumentStore mInstrumentStore;
        private readonly IInstrumentModelService mInstrumentModelService;
        
        /// <summary>
        /// The process for taking and applying WorkItems.  This action is also made available to the agents through the WorkDataDelegate.
        /// </summary>
        private readonly Action<WorkItem, MergeActions> mMergeAction;

        /// <summary>
        /// Initializes a new instance of the <see cref="DoModelUpdateProcessor"/> class.
        /// </summary>
        /// <param name="context">The instrument discovery context providing this domain processor access to discovery mechanisms and framework services.</param>
        /// <param name="workingModel">The working model context.</param>
        /// <param name="goldenModel">The the official, announced, 'gold' model.</param>
        /// <param name="loggerFactory">The logger factory used to create instance of the logger for this class.</param>
        public DoModelUpdateProcessor(
            IInstrumentDiscoveryContext context, 
            IInstrumentRepository workingModel,
            IInstrumentSafeRepository goldenModel,
            ILoggerFactory loggerFactory)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (workingModel == null)
            {
                throw new ArgumentNullException("workingModel");
            }
            if (goldenModel == null)
            {
                throw new ArgumentNullException("goldenModel");
            }
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            this.mContext = context;
            this.mGoldModel = goldenModel;
            this.mWorkingModel = workingModel;
            this.mInstrumentModelService = context.ServiceProvider.GetService<IInstrumentModelService>();
            this.mLogger = loggerFactory.CreateLogger<IModelUpdateProcessor>();
            this.mInstrumentStore = context.ServiceProvider.GetService<IInstrumentStore>();
            this.mModelElementListeners = context.ServiceProvider.GetServices<IModelElementChangeListener>();

            try
            {
                this.mLuManager = context.ServiceProvider.GetService<LUManager>();
                this.mVisaIdManager = context.ServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
                this.mSiclIdManager = context.ServiceProvider.GetService<InterfaceIdManager>("SICLInterfaceIds");
            }
            catch (Exception e)
            {
                e.Handle(mLogger);
            }

            mWorkingBlock = this.CreateWorkingBlock(context);
            mMergeAction = BuildMergeAction();

            // fill out the SourceBlock and TargetBlock (aka Working Block)
            Initialize();
        }
        
        public TransformBlock<WorkItem, WorkItem> ProcessingBlock
        {
            get { return mWorkingBlock; }
        }

        /// <summary>
        /// The provided delegate allows an agent to decide the fate of the supplied data.
        /// </summary>
        public Action<WorkItem, MergeActions> MergeDelegate
        {
            get { return mMergeAction; }
        }

        /// <summary>
        /// Constructs the merge action that will be available to both the default merge logic as well as the 
        /// agent supplied merge.  This allows both the agent specific logic and the default logic to reuse this action.
        /// </summary>
        /// <returns>an action that accepts a workitem and action (for the workitem).  In effect, it allows an agent to 'do' an action with a workitem </returns>
        private Action<WorkItem, MergeActions> BuildMergeAction()
        {
            return (work, action) =>
            {
                if ((this.mContext == null) || (work == null) || (work.Element == null))
                {
                    return;
                }

                if (work.Intent == WorkItemIntent.Rejected)
                {
                    this.RemoveElementTracking(work);

                    //send the WorkItem to the Acknowledgement's method associated with those specialties 
                    if (work.Acknowledgment != null)
                    {
                        work.Acknowledgment.OperationFailed();
                    }

                    this.ProcessReturnReceipt(work);
                    work.Release();

                    return;
                }

                var postIntent = work.Intent;
                var notifyUpdatedElements = new List<ModelElement>();
                var notifyAddedElements = new List<ModelElement>();
                var deviceDeleted = work.Element.StaticallyDefined;

                // Return Receipt: default ok
                if (work.Acknowledgment != null)
                {
                    work.Acknowledgment.OperationSucceeded();
                }

                if (this.AutoConfigSpecialHandling(work))
                {
                    //continue processing here at hand, discovery of this instrument continues after the ProcessChange messages are processed below
                    action = MergeActions.AutoConfigSpecialHandling;
                    postIntent = WorkItemIntent.Supplemental;
                }

                this.mLogger.LogInformation(String.Format("Process element {0} with action: {1}", 
                                                          work.Element, action));

                switch (action)
                {
                    case MergeActions.PublishRemove:
                        var modelRemoved = this.mInstrumentModelService.Remove(work.Element);
                        
                        this.mInstrumentStore.DeleteElementFromDataStore(modelRemoved);

                        foreach (var e in modelRemoved.All())
                        { 
                            notifyUpdatedElements.Add(e); 
                            notifyAddedElements.Add(e); 
                        }

                        break;

                    case MergeActions.PublishNew:
                        this.mLogger.LogInformation(String.Format("Add Element {0}", work.Element), "UPDATER");

                        this.SetParentReference(work);

                        this.AddInterfaceInformation(work);

                        this.mInstrumentModelService.Add(work.Element);
                        this.mInstrumentStore.AddNewElementToDataStore(work.Element);
                        notifyUpdatedElements.Add(work.Element);
                        notifyAddedElements.Add(work.Element);

                        break;

                    case MergeActions.PublishDelete:
                        var lostElement = this.mInstrumentModelService.Remove(work.Element);

                        if (!deviceDeleted)
                        {
                            //We don't want to delete any records for devices that were broken because of bad discovery procedures 
                            //when we fix a discovery procedure, we want to find the same device and the datastore to get accurate
                            //assetid and hostname
                            this.mInstrumentStore.DeleteElementFromDataStore(lostElement);
                        }

                        foreach (var e in lostElement.All())
                        { 
                            notifyUpdatedElements.Add(e); 
                            notifyAddedElements.Add(e); 
                        }

                        break;

                    case MergeActions.PublishUpdate:
                        this.SetParentReference(work);
                        this.UpdateInterfaceInformation(work, mGoldModel);

                        if (mModelElementListeners != null)
                        {
                            mModelElementListeners.TryProcessChange(work.Element);
                        }

                        this.mInstrumentModelService.UpdateElementInModel(work.Element);
                        this.mInstrumentStore.UpdateElementInDataStore(work.Element);
                        notifyUpdatedElements.Add(work.Element);
                        notifyAddedElements.Add(work.Element);
                        break;

                    case MergeActions.SuppressedUpdate:
                        //send the WorkItem to the Acknowledgement's method associated with those specialties
                        if (work.Acknowledgment != null)
                        {
                            work.Acknowledgment.OperationIndeterminate();
                        }

                        break;

                    case MergeActions.NoAction:
                        //send the WorkItem to the Acknowledgement's method associated with those specialties
                        if (work.Acknowledgment != null)
                        {
                            work.Acknowledgment.OperationIndeterminate();
                        }

                        postIntent = WorkItemIntent.Bogus;

                        break;

                    // in this case, the decision was already made to emit requests to change some interface ids.
                    // the consequences of those actions are now being satisfied and this dead request is being ignored.
                    case MergeActions.AutoConfigSpecialHandling:
                        break;
                }

                // remove corresponding tracking
                RemoveElementTracking(work);
                ProcessReturnReceipt(work);

                var discoveryEngine = mContext.ServiceProvider.GetService<IInstrumentDiscoveryEngine>();
                switch (postIntent)
                {
                    case WorkItemIntent.NonTraditionalRequest:
                        discoveryEngine.DiscoveryNonTraditional();
                        break;

                    case WorkItemIntent.New:
                    case WorkItemIntent.Update:
                    case WorkItemIntent.Deleted:
                        foreach (var e in notifyAddedElements)
                        {
                            this.NotifyAgentOfCommit(e, action);
                        }

                        foreach (var e in notifyAddedElements)
                        {
                            this.NotifyInstrumentAdded(e, action);
                        }

                        foreach (var e in notifyUpdatedElements)
                        {
                            if (e.Hidden) 
                            {
                                continue; 
                            }

                            discoveryEngine.PublishUpdateToAceApi(e, action);
                            discoveryEngine.PublishUpdateToPublicApi(e, action);
                        }

                        break;

                    case WorkItemIntent.Rejected:
                    case WorkItemIntent.Supplemental:
                    case WorkItemIntent.Bogus:
                    case WorkItemIntent.SensorDataUpdate:
                    case WorkItemIntent.Suppressed:
                        break;
                }
            };
        }
        /// <summary>
        /// Get's a TransformBlock that will act as the worker block for this class.  
        /// 
        /// The TransformBlock takes a ModelElement and determines what if any actions need to be taken based on the state of the model.  
        /// The block will then set the appropriate WorkItemIntent and emit the ModelElement and the state of the MergeActions taken by the system.
        /// </summary>
        /// <param name="context">The instrument discovery context</param>
        /// <returns>the transform block for processing the ModelElement into a WorkItem</returns>
        private TransformBlock<WorkItem, WorkItem> CreateWorkingBlock(IInstrumentDiscoveryContext context)
        {
            return new TransformBlock<WorkItem, WorkItem>(
                workItem =>
                {
                    // NOTE: we always emit a copy of the work item when returning something other than null
                    var item = new ActionWorkItem(workItem);

                    try
                    {
                        // -- Filter 1, Get the Data d the transform block is doing work on.
                        if ((workItem == null) || (workItem.Element == null))
                        {
                            return item;
                        }

                        if (workItem.Intent == WorkItemIntent.Deleted)
                        {
                            // --- if change that is explicitly a delete request, then it will skip the state & agent logic, we want it removed
                            workItem.Element.Deleted = true;
                            this.DeleteAnElement(workItem, MergeActions.PublishRemove);
                            item.Action = MergeActions.PublishRemove;
                        }
                        else
                        {
                            // --- Filter 2,  Check the type of MergeStrategy and determine how to handle the element with respect to the current state
                            var mergeStrategy = GetMergeAgent(context.ServiceProvider, workItem);

                            if (mergeStrategy == null)
                            {
                                // default merge
                                DefaultMerge(item);
                            }
                            else
                            {
                                // IMergeStrategy
                                mLogger.LogInformation(
                                    String.Format("Using Agent supplied merge for {0}", workItem.Element.VisaName));

                                mergeStrategy.DoMerge(workItem, mWorkingModel, MergeDelegate);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        workItem.RemoveTracking();
                         string errorMessage = String.Format("Error trapped during DoModelUpdate of element {0}. Error:\n{1} \r\n StackTrace:{2}", 
                                                            workItem.Element.VisaName, e.Message, e.StackTrace);
                        e.Handle(mLogger, errorMessage);
                    }

                    return item;
                },
                new ExecutionDataflowBlockOptions
                    {
                        CancellationToken = context.CancellationToken.Token,
                        TaskScheduler = context.TaskSchedulers.ExclusiveScheduler
                    });
        }


        private void DefaultMerge(ActionWorkItem actionItem)
        {
            WorkItem wdata = actionItem.Item;

            // any interface ids that werent allocated for requests to reserve shouldnt be
            // tracked as permanently allocated
            if (mVisaIdManager != null)
                mVisaIdManager.ReleaseInterfaceId(wdata.ManualReleaseVisaId);

            if (mSiclIdManager != null)
                mSiclIdManager.ReleaseInterfaceId(wdata.ManualReleaseSiclId);


            var data = DetermineMergeActions(wdata, mGoldModel);
            var workData = data.Item1;
            var action = data.Item2;

            actionItem.Action = action;

            if (action != MergeActions.NoAction)
            {
                mLogger.LogInformation(String.Format("Merge element {0}", workData.Element));
                mLogger.LogInformation(String.Format("Merge action (default algorithm) is {0,-20} for {1}", 
                                                    action, workData.Element.VisaName));
            }

            switch (action)
            {
                case MergeActions.PublishNew:
                    mLogger.LogInformation(String.Format("Adding element {0} ", wdata.Element));
                    // send to the agent to determine if this item should exist atop
                    MergeDelegate.Invoke(workData, action);

                    break;

                case MergeActions.PublishDelete:
                case MergeActions.PublishRemove:
                    mLogger.LogInformation(String.Format("Remove element {0} ", wdata.Element));
                    DeleteAnElement(workData, action);
                    break;

                case MergeActions.PublishUpdate:
                    mLogger.LogInformation(String.Format("Update element {0} ", wdata.Element));
                    MergeDelegate.Invoke(workData, action);

                    break;

                case MergeActions.NoAction:
                    mLogger.LogInformation(String.Format("NoAction element {0} ", wdata.Element));
                    MergeDelegate.Invoke(workData, action);
                    break;

                default:
                    mLogger.LogInformation(String.Format("Default element {0} ", wdata.Element));
                    MergeDelegate.Invoke(workData, action);
                    break;
            }
        }

        /// <summary>
        /// Decodes the state of the repositories with respect to the current work item in order to emit a work item with the appropriate 
        /// intent and action set.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private Tuple<WorkItem, MergeActions> DetermineMergeActions(WorkItem item, IInstrumentRepository model)
        {
            Tuple<WorkItem, MergeActions> result = null;

            if ((item == null) || (item.Element == null))
            {
                return result;
            }

            // NOTE: we ignore items that are marked as deleted or failed (ignore = dont add, if present remove)
            if (item.Element.Deleted)
            {
                result = new Tuple<WorkItem, MergeActions>(item, MergeActions.PublishRemove);
                return result;
            }

            else if (item.Element.Failed && !item.Element.StaticallyDefined)
            {
                result = new Tuple<WorkItem, MergeActions> (item, MergeActions.PublishDelete);
                return result;
            }


            var sameRecord = model.FindById(item.Element.PersistentId);
            var equivRecord = model.FindEquivalent(item.Element);

            // --- !!! Remember that requestdata doesnt save the 'old' data, it just has a persistent ID. 
            // Therefore you need to check against the repository to get the 'old' data from the reference.
            if (sameRecord != null)
            {
                if (item.Element.IsSameState(sameRecord))
                {
                    result = new Tuple<WorkItem, MergeActions>(
                        new WorkItem(item) { Intent = WorkItemIntent.Bogus }, MergeActions.NoAction);

                    return result;
                }
            }

            int scenario = 0;

            // bits 1  - Element.EquivalentRecord
            // bits 2  - Element.SameRecord
            // bits 12 - Element.StaticallyDefined(Set)
            // bits 123 - Failed is true

            if (item.Element.Failed || item.Element.Deleted)
            {
                scenario += FailedBit;
            }

            if (item.Element.StaticallyDefined)
            {
                scenario += StaticallyDefinedBit;
            }

            if (sameRecord != null)
            {
                scenario += SameRecordBit;
            }

            if (equivRecord != null)
            {
                scenario += EquivalentRecordBit;
            }

            switch (scenario)
            {
                case 2:
                case 3:
                case 6:
                case 7:
                case 14:
                case 15:

                    var mergeAction = MergeActions.PublishUpdate;

                    if (item.Element.IsSameState(sameRecord))
                    {
                        mergeAction = MergeActions.NoAction;
                    }

                    result = new Tuple<WorkItem, MergeActions>(item, mergeAction);
                    break;

                case 1:
                case 5:
                case 13:

                    var mergeAction2 = MergeActions.PublishUpdate;

                    if (item.Element.IsSameState(equivRecord))
                    {
                        mergeAction2 = MergeActions.NoAction;
                    }

                    result = new Tuple<WorkItem, MergeActions>(item, mergeAction2);

                    break;

                case 0:
                case 4:
                case 12:
                    result = new Tuple<WorkItem, MergeActions>(item, MergeActions.PublishNew);
                    break;

                case 9:
                case 10:
                case 11:
                    result = new Tuple<WorkItem, MergeActions>(item, MergeActions.PublishDelete);
                    break;

                default:
                    result = new Tuple<WorkItem, MergeActions>(new WorkItem(item) { Intent = WorkItemIntent.Bogus }, MergeActions.NoAction);
                    break;
            }

            return result;
        }
 
        private static IMergeStrategy GetMergeAgent(IServiceProvider serviceProvider, WorkItem wd)
        {
            if ((wd == null) || (wd.Agent == null))
            {
                return null;
            }

            var mergeStrategy = wd.Agent as IMergeStrategy;

            if ((mergeStrategy == null) && !string.IsNullOrEmpty(wd.Element.AgentName))
            {
                try
                {
                    // Agent Name should correspond to a registered service.
                    if (serviceProvider.IsRegistered<IMergeStrategy>(wd.Element.AgentName))
                    {
                        var agent = serviceProvider.GetService<IMergeStrategy>(wd.Element.AgentName);
                        if (agent != null)
                        {
                            mergeStrategy = agent;
                        }
                    }
                    else
                    {
                        mergeStrategy = null;
                    }
                }
                catch
                {
                    mergeStrategy = null;
                }
            }

            return mergeStrategy;
        }

        private void DeleteAnElement(WorkItem work, MergeActions action)
        {
            MergeDelegate.Invoke(work, action);
            DeleteInterfaceInformation(work.Element);
        }

        private void NotifyAgentOfCommit(ModelElement element, MergeActions action)
        {
            if (element == null)
            {
                return;
            }

            //Check first/using Agent specified by Particular model element
            if (mContext.ServiceProvider.IsRegistered<INeedDataCommitNotification>(element.AgentName))
            {
                //Check second/use agent specified by Discovery
                var agent = mContext.ServiceProvider.GetService<INeedDataCommitNotification>(element.AgentName);
                if (agent != null)
                {
                    try
                    {
                        String message = String.Empty;

                        switch (action)
                        {
                            case MergeActions.PublishNew:
                                message = String.Format("In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to add element named {1}",
                                                                    element.AgentName, element.VisaName);
                                mLogger.LogInformation(message);
                                agent.ElementAdded(element);
                              break;

                            case MergeActions.PublishDelete:
                            case MergeActions.PublishRemove:
                                message = String.Format("In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to delete element named {1}",
                                                                    element.AgentName, element.VisaName);
                                mLogger.LogInformation(message);
                                agent.ElementDeleted(element);
                                break;

                            case MergeActions.PublishUpdate:
                                message = String.Format("In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to update element named {1}",
                                                                    element.AgentName, element.VisaName);
                                mLogger.LogInformation(message);

                                agent.ElementUpdated(element);

                                break;

                            default:
                                break;
                        }

                    }
                    catch (Exception e)
                    {
                        string message = String.Format("Failure of an INeedDataCommitNotification. Agent: {0}, Element name: {1}, Action: {2}.\n{3}",
                                                       element.AgentName, element.VisaName, action.ToString(), e.Message);
                        e.Handle(mLogger, message);
                    }
                }
            }
        }

        private void NotifyInstrumentAdded(ModelElement element, MergeActions action)
        {
            if (element == null)
            {
                return;
            }

            var collector = mContext.ServiceProvider.GetService<INeedDataCommitNotification>("InstrumentConfigurationCollector");
            if (collector != null)
            {
                try
                {
                    switch (action)
                    {
                        case MergeActions.PublishNew:
                             collector.ElementAdded(element);
                            break;

                        default:
                            //do nothing!
                            break;
                    }
                }
                catch (Exception e)
                {
                    string message = String.Format(
                                        "Failure of an INeedDataCommitNotification in InstrumentConfigurationCollector. Element name: {0}, Action: {1}.\n{2}",
                                        element.VisaName,
                                        action.ToString(),
                                        e.Message);

                    e.Handle(mLogger, message);
                }
            }
            else
            {
                mLogger.LogError("Can't get the instance of InstrumentConfigurationCollector class.");
            }
        }

        private bool AutoConfigSpecialHandling(WorkItem work)
        {
            var iface = work.Element as ModelInterface;
            if ((iface == null) || !iface.SpecialHandlingNeedToClaimVisaIdInUse)
            {
                return false;
            }

            var engine = mContext.ServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            if (engine == null)
            {
                return false;
            }

            // yes, we clear the special-handling-flag too.
            iface.SpecialHandlingNeedToClaimVisaIdInUse = false;

            var saveLosingId = mGoldModel.FindById(iface.SpecialHandlingPersistentIdOfConflictLoser) as ModelInterface;
            if (saveLosingId == null)
            {
                // cant resolve reference for datastore? cannot handle this case...
                if (saveLosingId == null)
                {
                    mLogger.LogError("SpecialHandling for renumber interface aborted, the conflict loser is null");
                }

                return false;
            }

            // ok, we have to send 2 RequestDataUpdates:
            // - to the conflict Loser: change its interface id to a new interface id
            // - to this 'same' item:  change its interface id from the conflict loser to this id now free

            // save for logging
            var origLoserId1 = iface.VisaInterfaceId;
            var origLoserId2 = iface.SiclInterfaceId;
            var origWinnerId = saveLosingId.VisaInterfaceId;

            var newLoser = saveLosingId.Clone() as ModelInterface;
            newLoser.VisaInterfaceId = mVisaIdManager.ReserveInterfaceId(origLoserId1);
            mVisaIdManager.ReleaseInterfaceId(newLoser.VisaInterfaceId);

            newLoser.SiclInterfaceId = mSiclIdManager.ReserveInterfaceId(origLoserId2);
            mSiclIdManager.ReleaseInterfaceId(newLoser.SiclInterfaceId);

            var newLoserUpdate = new WorkItem(newLoser, WorkItemIntent.Update);
            engine.Update(newLoserUpdate);

            var newWinnerUpdate = new WorkItem(work) { Intent = WorkItemIntent.Update };
            work.Tracker = null;
            newWinnerUpdate.ManualReleaseVisaId = origLoserId1;
            newWinnerUpdate.ManualReleaseSiclId = origLoserId2;
            engine.Update(newWinnerUpdate);

            var message = String.Format("Emitted 2 RequestDataUpdate's to change the VisaInterfaceId's of conflicting interfaces. Changed {0} to {1} and set the new interface to {2}",
                            origWinnerId, newLoser.VisaInterfaceId, origLoserId1);
            mLogger.LogInformation(message);
            return true;
        }

        private void SetParentReference(WorkItem work)
        {
            // Set the Parent reference for bottom up discovery items
            if (!string.IsNullOrEmpty(work.Element.ParentId))
            {
                var parent = mGoldModel.GetParent(work.Element.ParentId);
                work.Element.Parent = parent;
            }
        }

        private void RemoveElementTracking(WorkItem work)
        {
            if ((work.Tracker != null) && work.Tracker.ItemIsPending(work.Element) && !work.Tracker.RemoveTracking(work.Element))
            {
                string message = String.Format("Unable to remove tracked element {0} {1} {2}", work.Element.VisaName,
                                 work.Element.PersistentId, work.Tracker.TrackingItems.Count);
                mLogger.LogError(message);
            }
        }

        private void ProcessReturnReceipt(WorkItem work)
        {
            // temporary split point between WorkItems that need to continue emitting data and those that need have completed
            if ((work == null) || (work.Acknowledgment == null))
            {
                return;
            }

            // collect some data from the modelelement that needs to cross the domain boundary to the APIs 
            // use indirection through a function so we dont pollute with API-specifics when the acknowledgement is created
            work.Acknowledgment.FillReturnData(parm =>
            {
                if (work.Element == null)
                {
                    return null;
                }

                var element = work.Element;
                string result = null;
                switch (parm)
                {
                    case "AckAddress":
                        result = element.VisaName;
                        break;

                    case "AckManufacturer":
                        if (element is ModelDevice)
                        {
                            result = ((ModelDevice)element).Manufacturer;
                        }

                        break;

                    case "AckModel":
                        if (element is ModelDevice)
                        {
                            result = ((ModelDevice)element).ModelNumber;
                        }

                        break;
                }

                return result;
            });

            mContext.ServiceProvider.GetService<IInstrumentDiscoveryEngine>().PublishAcknowledgment(work.Acknowledgment);
        }

        private void DeleteInterfaceInformation(ModelElement deletedElement)
        {
            var item = deletedElement as ModelInterface;
            if (item != null)
            {
                mLogger.LogInformation(String.Format("deleting {0} {1} {2}", item.LogicalUnit, item.VisaInterfaceId, item.SiclInterfaceId));

                if (mLuManager != null)
                {
                    mLuManager.ReleaseLu(item.LogicalUnit);
                }

                if (mVisaIdManager != null)
                {
                    mVisaIdManager.ReleaseInterfaceId(item.VisaInterfaceId);
                }

                if (mSiclIdManager != null)
                {
                    mSiclIdManager.ReleaseInterfaceId(item.SiclInterfaceId);
                }
            }
        }

        private void AddInterfaceInformation(WorkItem item)
        {
            if ((item == null) || (item.Element == null) || !(item.Element is ModelInterface))
            {
                return;
            }

            var iface = item.Element as ModelInterface;
            if (mGoldModel.FindEquivalent(iface) == null)
            {
                int luResult = mLuManager.ReserveLu(iface.LogicalUnit);
                string visaResult = mVisaIdManager.ReserveInterfaceId(iface.VisaInterfaceId);
                string siclResult = mSiclIdManager.ReserveInterfaceId(iface.SiclInterfaceId);

                if (luResult.ToString() != iface.LogicalUnit)
                {
                    mLogger.LogInformation(
                        string.Format("{0} requested lu {1} but was assigned lu {2}", iface.VisaInterfaceId, iface.LogicalUnit, luResult));
                    iface.LogicalUnit = luResult.ToString();
                }

                if ((!string.IsNullOrEmpty(siclResult)) && (siclResult != iface.SiclInterfaceId))
                {
                    mLogger.LogInformation(
                        string.Format("{0} requested siclInterfaceId {1} but was assigned {2}",
                                      iface.VisaInterfaceId,
                                      iface.SiclInterfaceId,
                                      siclResult));
                    iface.SiclInterfaceId = siclResult;
                }

                if ((!string.IsNullOrEmpty(visaResult)) && (visaResult != iface.VisaInterfaceId))
                {
                    mLogger.LogInformation(
                        string.Format("{0} requested visaInterfaceId {1} but was assigned {2}",
                                      iface.VisaInterfaceId,
                                      iface.VisaInterfaceId,
                                      visaResult));
                    iface.VisaInterfaceId = visaResult;
                }

                mLogger.LogInformation(
                    String.Format("Address info for new {0}, VISA ID: {1}, SICL ID: {2}, LU: {3}",
                                  iface.VisaInterfaceType.ToString(),
                                  iface.VisaInterfaceId,
                                  iface.SiclInterfaceId,
                                  iface.LogicalUnit));
            }
        }

        private void UpdateInterfaceInformation(WorkItem work, IInstrumentRepository repository)
        {
            var iface = work.Element as ModelInterface;
            if (iface == null) return;

            var saveIface = repository.FindEquivalent(iface) as ModelInterface;
            if (saveIface == null) return;

            if ((mLuManager != null) && (saveIface.LogicalUnit != iface.LogicalUnit))
            {
                mLuManager.ReleaseLu(saveIface.LogicalUnit);
                iface.LogicalUnit = mLuManager.ReserveLu(iface.LogicalUnit).ToString();
                mLogger.LogInformation(String.Format("updating {0} lu {1} -> {2}", saveIface, saveIface.LogicalUnit, iface.LogicalUnit));
            }

            if ((mVisaIdManager != null) && (saveIface.VisaInterfaceId != iface.VisaInterfaceId))
            {
                mVisaIdManager.ReleaseInterfaceId(saveIface.VisaInterfaceId);
                iface.VisaInterfaceId = mVisaIdManager.ReserveInterfaceId(iface.VisaInterfaceId);
                mLogger.LogInformation(String.Format("updating {0} VisaInterfaceId {1} -> {2}", saveIface, saveIface.VisaInterfaceId, iface.VisaInterfaceId));
            }

            if ((mSiclIdManager != null) && (saveIface.SiclInterfaceId != iface.SiclInterfaceId))
            {
                mSiclIdManager.ReleaseInterfaceId(saveIface.SiclInterfaceId);
                iface.SiclInterfaceId = mSiclIdManager.ReserveInterfaceId(iface.SiclInterfaceId);
                mLogger.LogInformation(String.Format("updating {0} SiclInterfaceId {1} -> {2}", saveIface, saveIface.SiclInterfaceId, iface.SiclInterfaceId));
            }
        }

        
        protected override void Initialize()
        {
            // sets up the combined TargetBlock (aka workingBlock) - SourceBlock combo
            WorkingBlock = mWorkingBlock;
            SourceBlock = mWorkingBlock;
        }
    
    }
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
