using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// Why an element travels through the discovery engine. Several names callers use stand for one intent.
    /// </summary>
    public enum WorkItemIntent
    {
        Update,
        New,
        Deleted,
        Rejected,
        Supplemental,
        Bogus,
        SensorDataUpdate,
        Suppressed,
        NonTraditionalRequest,
        Create = New,
        Discover = Update,
        Discovery = Update,
        Verify = Update,
        Verification = Update,
        Lazy = Update,
        Delete = Deleted,
        Remove = Deleted,
    }

    /// <summary>
    /// What the model update decided for an element; the raw-instrument names (Add, Update, Remove, RemoveValidate)
    /// are the same decisions seen from the instrument list.
    /// </summary>
    public enum MergeActions
    {
        NoAction,
        PublishNew,
        PublishUpdate,
        PublishDelete,
        PublishRemove,
        SuppressedUpdate,
        AutoConfigSpecialHandling,
        SyncOperation,
        Add = PublishNew,
        Update = PublishUpdate,
        Remove = PublishRemove,
        RemoveValidate = PublishDelete,
    }

    public static class MergeActionsExtensions
    {
        /// <summary>The action text the clients read: New, Updated, Deleted or Removed (else the action's name).</summary>
        public static string BuildActionRepresentation(this MergeActions action)
        {
            switch (action)
            {
                case MergeActions.PublishNew: return "New";
                case MergeActions.PublishUpdate: return "Updated";
                case MergeActions.PublishDelete: return "Deleted";
                case MergeActions.PublishRemove: return "Removed";
                default: return action.ToString();
            }
        }
    }

    /// <summary>
    /// Counts the elements of one request that are still in the engine, so the requester can wait for them.
    /// </summary>
    public class RequestTracker
    {
        private readonly object mLock = new object();
        private readonly Dictionary<string, int> mTracking = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public ICollection<string> TrackingItems
        {
            get
            {
                lock (mLock)
                {
                    return mTracking.Keys.ToList();
                }
            }
        }

        public void AddTracking(ModelElement element)
        {
            if (element == null)
            {
                return;
            }
            lock (mLock)
            {
                int count;
                mTracking.TryGetValue(element.PersistentId, out count);
                mTracking[element.PersistentId] = count + 1;
            }
        }

        public bool RemoveTracking(ModelElement element)
        {
            if (element == null)
            {
                return false;
            }
            lock (mLock)
            {
                int count;
                if (!mTracking.TryGetValue(element.PersistentId, out count))
                {
                    return false;
                }
                if (count <= 1)
                {
                    mTracking.Remove(element.PersistentId);
                }
                else
                {
                    mTracking[element.PersistentId] = count - 1;
                }
                Monitor.PulseAll(mLock);
                return true;
            }
        }

        public bool ItemIsPending(ModelElement element)
        {
            lock (mLock)
            {
                return element != null && mTracking.ContainsKey(element.PersistentId);
            }
        }

        /// <summary>
        /// Waits until no tracked element is left; false on time-out or cancellation.
        /// </summary>
        public bool WaitForTrackedItemsToComplete(CancellationToken token, int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (mLock)
            {
                while (mTracking.Count > 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || token.IsCancellationRequested)
                    {
                        return false;
                    }
                    Monitor.Wait(mLock, left < TimeSpan.FromMilliseconds(100) ? left : TimeSpan.FromMilliseconds(100));
                }
                return true;
            }
        }

        public void Clear()
        {
            lock (mLock)
            {
                mTracking.Clear();
                Monitor.PulseAll(mLock);
            }
        }
    }

    /// <summary>
    /// A caller's request for a return receipt: the codes to answer with and the element values to return.
    /// </summary>
    public class AcknowledgmentRequest
    {
        private readonly Dictionary<string, string> mReturnData = new Dictionary<string, string>();

        public string Id { get; set; } = string.Empty;

        public string SuccessResponse { get; set; } = string.Empty;

        public string FailResponse { get; set; } = string.Empty;

        public string IndeterminateResponse { get; set; } = string.Empty;

        /// <summary>The element values the caller asks for (AckAddress, AckManufacturer, AckModel).</summary>
        public List<string> ParmRequests { get; } = new List<string>();

        public bool IsAckRequested
        {
            get { return !string.IsNullOrEmpty(Id); }
        }

        /// <summary>The code answered (one of the three responses), empty while pending.</summary>
        public string Response { get; private set; } = string.Empty;

        public IDictionary<string, string> ReturnData
        {
            get { return mReturnData; }
        }

        public void OperationSucceeded() { Response = SuccessResponse; }

        public void OperationFailed() { Response = FailResponse; }

        public void OperationIndeterminate() { Response = IndeterminateResponse; }

        /// <summary>
        /// Fills the requested return values through the given reader.
        /// </summary>
        public void FillReturnData(Func<string, string> reader)
        {
            foreach (var key in ParmRequests)
            {
                var value = reader(key);
                if (value != null)
                {
                    mReturnData[key] = value;
                }
            }
        }
    }

    /// <summary>
    /// An element (or a non-traditional agent) on its way through the discovery engine.
    /// </summary>
    public class WorkItem
    {
        public WorkItem(WorkItem other)
        {
            if (other != null)
            {
                Element = other.Element;
                Agent = other.Agent;
                Intent = other.Intent;
                Tracker = other.Tracker;
                Acknowledgment = other.Acknowledgment;
                ManualReleaseVisaId = other.ManualReleaseVisaId;
                ManualReleaseSiclId = other.ManualReleaseSiclId;
            }
        }

        public WorkItem(ModelElement element) : this(element, WorkItemIntent.Update)
        {
        }

        public WorkItem(ModelElement element, WorkItemIntent intent) : this(element, intent, null, null)
        {
        }

        public WorkItem(ModelElement element, WorkItemIntent intent, RequestTracker tracker) : this(element, intent, null, tracker)
        {
        }

        public WorkItem(ModelElement element, WorkItemIntent intent, IIoAgent agent) : this(element, intent, agent, null)
        {
        }

        public WorkItem(ModelElement element, WorkItemIntent intent, IIoAgent agent, RequestTracker tracker)
        {
            Element = element;
            Intent = intent;
            Agent = agent;
            Tracker = tracker;
        }

        public ModelElement Element { get; set; }

        public IIoAgent Agent { get; set; }

        public WorkItemIntent Intent { get; set; }

        public RequestTracker Tracker { get; set; }

        public AcknowledgmentRequest Acknowledgment { get; set; }

        public string ManualReleaseVisaId { get; set; } = string.Empty;

        public string ManualReleaseSiclId { get; set; } = string.Empty;

        public void AddTracking()
        {
            if (Tracker != null)
            {
                Tracker.AddTracking(Element);
            }
        }

        public void RemoveTracking()
        {
            if (Tracker != null)
            {
                Tracker.RemoveTracking(Element);
            }
        }

        /// <summary>
        /// The item left the engine: it is no longer tracked.
        /// </summary>
        public void Release()
        {
            if (Tracker != null && Tracker.ItemIsPending(Element))
            {
                Tracker.RemoveTracking(Element);
            }
        }
    }

    /// <summary>
    /// A work item with the merge decision taken for it.
    /// </summary>
    public class ActionWorkItem : WorkItem
    {
        public ActionWorkItem(WorkItem item) : base(item)
        {
            Item = item;
        }

        public WorkItem Item { get; set; }

        public MergeActions Action { get; set; }
    }

    /// <summary>
    /// A discovery stage (local hardware, remote servers, non-traditional agents).
    /// </summary>
    public sealed class DiscoveryStage
    {
        public DiscoveryStage(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override bool Equals(object obj)
        {
            var other = obj as DiscoveryStage;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class KnownDiscoveryStages
    {
        public static readonly DiscoveryStage DiscoveryLocal = new DiscoveryStage("DiscoveryLocal");
        public static readonly DiscoveryStage DiscoveryRemote = new DiscoveryStage("DiscoveryRemote");
        public static readonly DiscoveryStage DiscoveryNonTraditional = new DiscoveryStage("DiscoveryNonTraditional");
    }

    /// <summary>
    /// Auto-configure priorities named by the agents.
    /// </summary>
    public enum AutoConfigPriority
    {
        VXI11ServerPriority = 1500,
    }
}
