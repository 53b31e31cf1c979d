/*
 * Keeps the instrument model (interfaces, devices and their parent links) in memory and hands out
 * the logical unit numbers and interface ids it uses. InstrumentRepository serves every read from
 * a locked snapshot of its element list. Its internal AddOrReplace and RemoveTree are the only
 * writers, and DefaultInstrumentModelService calls them. That service resolves the working and the
 * announced repository from the service provider and applies each change to each distinct one.
 * LUManager and InterfaceIdManager are independent lock-guarded reservation sets, where a taken
 * request is moved to the next free value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// The instrument model: interfaces and devices with their parent links.
    /// </summary>
    public interface IInstrumentRepository
    {
        IEnumerable<ModelElement> All();
        IEnumerable<ModelInterface> GetInterfaces();
        IEnumerable<ModelElement> GetDevices();
        IEnumerable<ModelElement> GetChassis();
        IEnumerable<ModelElement> GetNonTraditionalDevices();
        IEnumerable<ModelElement> GetChildren(ModelElement element);
        IEnumerable<ModelElement> GetElementsForAgent(string agentName);
        IEnumerable<ModelElement> GetInterfacesOfVisaType(string visaInterfaceType);
        IEnumerable<ModelElement> GetInterfacesOfVisaType(VisaInterfaceType visaInterfaceType);
        ModelElement GetParent(ModelElement element);
        ModelElement GetParent(string parentId);
        ModelElement FindById(string persistentId);
        ModelElement FindByVisaName(string visaName);
        ModelElement FindEquivalent(ModelElement element);
        ModelElement Find(ModelElement element);
        IEnumerable<ModelElement> DefaultDeleteDevice(string name);
        IEnumerable<ModelElement> DeleteChildren(string name);
        void LogInstruments(ILogger logger);
    }

    /// <summary>
    /// The announced ('gold') model.
    /// </summary>
    public interface IInstrumentSafeRepository : IInstrumentRepository
    {
    }

    /// <summary>
    /// The in-memory instrument model. Reads hand out the stored elements; changes go through the model service.
    /// </summary>
    public class InstrumentRepository : IInstrumentSafeRepository
    {
        /// <summary>
        /// Guards mElements; the only code that takes it is All, AddOrReplace and RemoveTree, and
        /// the other reads go through All.
        /// </summary>
        private readonly object mLock = new object();
        private readonly List<ModelElement> mElements = new List<ModelElement>();

        /// <summary>
        /// Returns a new list built under the lock, so callers can enumerate it while other threads
        /// add or remove elements; the list holds the stored element objects themselves.
        /// </summary>
        public IEnumerable<ModelElement> All()
        {
            lock (mLock)
            {
                return mElements.ToList();
            }
        }

        public IEnumerable<ModelInterface> GetInterfaces()
        {
            return All().OfType<ModelInterface>().ToList();
        }

        public IEnumerable<ModelElement> GetDevices()
        {
            return All().Where(e => e is ModelDevice).ToList();
        }

        public IEnumerable<ModelElement> GetChassis()
        {
            return All().Where(e => e.IsChassis()).ToList();
        }

        /// <summary>Devices that hang on no interface.</summary>
        public IEnumerable<ModelElement> GetNonTraditionalDevices()
        {
            // ParentId empty or null means the device has no parent interface.
            return All().Where(e => e is ModelDevice && (string.IsNullOrEmpty(e.ParentId) || e.ElementType == "SDI")).ToList(); // SDI devices sit under their SDI interface
        }

        public IEnumerable<ModelElement> GetChildren(ModelElement element)
        {
            // A null element yields an empty list rather than every element; which elements count
            // as children is decided by ElementIsMyChild on the parent.
            return element == null ? new List<ModelElement>() : All().Where(element.ElementIsMyChild).ToList();
        }

        public IEnumerable<ModelElement> GetElementsForAgent(string agentName)
        {
            return All().Where(e => string.Equals(e.AgentName, agentName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public IEnumerable<ModelElement> GetInterfacesOfVisaType(string visaInterfaceType)
        {
            // Enum.TryParse also accepts a numeric string, so "7" matches interfaces whose type
            // has that numeric value; an unparsable string can still match by the case-insensitive
            // name comparison.
            return GetInterfaces().Where(e => string.Equals(e.VisaInterfaceType.ToString(), visaInterfaceType, StringComparison.OrdinalIgnoreCase) || (Enum.TryParse(visaInterfaceType, true, out VisaInterfaceType type) && e.VisaInterfaceType == type)).ToList<ModelElement>(); // by value: the enum has several names for one value
        }

        public IEnumerable<ModelElement> GetInterfacesOfVisaType(VisaInterfaceType visaInterfaceType)
        {
            return GetInterfaces().Where(e => e.VisaInterfaceType == visaInterfaceType).ToList<ModelElement>();
        }

        public ModelElement GetParent(ModelElement element)
        {
            // A null element or one with no ParentId gives null, because the string overload
            // treats an empty id as having no parent.
            return element == null ? null : GetParent(element.ParentId);
        }

        public ModelElement GetParent(string parentId)
        {
            return string.IsNullOrEmpty(parentId) ? null : FindById(parentId);
        }

        /// <summary>
        /// Persistent ids compare case-insensitively, and the first match in list order wins; an
        /// empty id returns null without scanning.
        /// </summary>
        public ModelElement FindById(string persistentId)
        {
            if (string.IsNullOrEmpty(persistentId))
            {
                return null;
            }
            return All().FirstOrDefault(e => string.Equals(e.PersistentId, persistentId, StringComparison.OrdinalIgnoreCase));
        }

        public ModelElement FindByVisaName(string visaName)
        {
            if (string.IsNullOrEmpty(visaName))
            {
                return null;
            }
            return All().FirstOrDefault(e => e.VisaNameMatches(visaName));
        }

        public ModelElement FindEquivalent(ModelElement element)
        {
            return element == null ? null : All().FirstOrDefault(e => element.IsEquivalent(e));
        }

        public ModelElement Find(ModelElement element)
        {
            // The id lookup runs first, so an element whose stored copy has the same id is found
            // even if its other fields have changed; equivalence is only the fallback.
            return element == null ? null : FindById(element.PersistentId) ?? FindEquivalent(element);
        }

        /// <summary>
        /// Copies of the element (found by id, else by VISA name) and of its children, marked deleted, for the engine to remove.
        /// </summary>
        public IEnumerable<ModelElement> DefaultDeleteDevice(string name)
        {
            var result = new List<ModelElement>();
            // name may be either a persistent id or a VISA name; the id is tried first.
            var element = FindById(name) ?? FindByVisaName(name);
            if (element == null)
            {
                return result;
            }
            // Children come before the parent in the result. Only the elements GetChildren yields
            // are included, so this does not walk the tree the way RemoveTree does.
            result.AddRange(DeleteChildren(element.PersistentId));
            // Clones are marked rather than the stored elements, so the model itself is unchanged
            // until the removal is applied through the model service.
            var copy = element.Clone();
            copy.Deleted = true;
            result.Add(copy);
            return result;
        }

        /// <summary>
        /// Copies of the element's children, marked deleted.
        /// </summary>
        public IEnumerable<ModelElement> DeleteChildren(string name)
        {
            // The lookup is repeated here because callers may pass a VISA name;
            // DefaultDeleteDevice passes the resolved PersistentId.
            var element = FindById(name) ?? FindByVisaName(name);
            if (element == null)
            {
                return new List<ModelElement>();
            }
            return GetChildren(element).Select(child =>
            {
                var copy = child.Clone();
                copy.Deleted = true;
                return copy;
            }).ToList();
        }

        public void LogInstruments(ILogger logger)
        {
            // A null logger makes this a no-op.
            if (logger == null)
            {
                return;
            }
            // Devices appear indented under the interface they belong to; devices with no parent
            // interface are not listed.
            foreach (var intfc in GetInterfaces())
            {
                logger.LogInformation("Interface {0} ({1}, agent {2})", intfc.VisaName, intfc.PersistentId, intfc.AgentName);
                foreach (var device in GetChildren(intfc))
                {
                    logger.LogInformation("    Device {0} ({1})", device.VisaName, device.PersistentId);
                }
            }
        }

        /// <summary>Adds an element, or replaces the element with its persistent id.</summary>
        internal void AddOrReplace(ModelElement element)
        {
            lock (mLock)
            {
                // Matches on PersistentId case-insensitively. A replaced element keeps its
                // position in the list, and the instance passed in is stored as is, without a
                // clone.
                var index = mElements.FindIndex(e => string.Equals(e.PersistentId, element.PersistentId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    mElements[index] = element;
                }
                else
                {
                    mElements.Add(element);
                }
            }
        }

        /// <summary>Removes the element and everything below it; returns what was removed.</summary>
        internal List<ModelElement> RemoveTree(ModelElement element)
        {
            var removed = new List<ModelElement>();
            lock (mLock)
            {
                // Looks the element up by id so the removal starts from the stored instance, not
                // from the copy the caller passed.
                var stored = mElements.FirstOrDefault(e => string.Equals(e.PersistentId, element.PersistentId, StringComparison.OrdinalIgnoreCase));
                if (stored == null)
                {
                    return removed;
                }
                var pending = new Queue<ModelElement>();
                pending.Enqueue(stored);
                while (pending.Count > 0)
                {
                    var current = pending.Dequeue();
                    removed.Add(current);
                    // The current element is removed before the child scan, so it is no longer
                    // among the elements searched for its children.
                    mElements.Remove(current);
                    foreach (var child in mElements.Where(current.ElementIsMyChild).ToList())
                    {
                        pending.Enqueue(child);
                    }
                }
            }
            return removed;
        }
    }

    /// <summary>
    /// Changes the instrument model.
    /// </summary>
    public interface IInstrumentModelService
    {
        void Add(ModelElement element);
        IInstrumentRepository Remove(ModelElement element);
        void UpdateElementInModel(ModelElement element);
    }

    /// <summary>
    /// Applies model changes to the working and the announced repository (one change for both when they are one object).
    /// </summary>
    public class DefaultInstrumentModelService : IInstrumentModelService
    {
        private readonly IServiceProvider mServiceProvider;

        public DefaultInstrumentModelService(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        /// <summary>
        /// The working repository comes first. The announced one is added only when it is a
        /// different object, so one shared instance is not changed twice. A registration that is
        /// not an InstrumentRepository is skipped, and if neither applies, every change is a no-op.
        /// </summary>
        private IEnumerable<InstrumentRepository> Repositories()
        {
            var list = new List<InstrumentRepository>();
            var working = mServiceProvider.GetService<IInstrumentRepository>() as InstrumentRepository;
            var gold = mServiceProvider.GetService<IInstrumentSafeRepository>() as InstrumentRepository;
            if (working != null)
            {
                list.Add(working);
            }
            if (gold != null && !ReferenceEquals(gold, working))
            {
                list.Add(gold);
            }
            return list;
        }

        public void Add(ModelElement element)
        {
            if (element == null)
            {
                return;
            }
            // This clears New on the caller's object itself, before the clone, so the stored copy
            // and the caller's element both end up with New false.
            element.New = false;
            var copy = element.Clone(); // the model keeps its own copy: an element marked in the model does not mark what the caller still holds
            foreach (var repository in Repositories())
            {
                repository.AddOrReplace(copy);
            }
        }

        public void UpdateElementInModel(ModelElement element)
        {
            if (element == null)
            {
                return;
            }
            ModelElement copy = null;
            foreach (var repository in Repositories())
            {
                // An equivalent element takes the place (and the identity) of the one it updates, so its children stay attached.
                var stored = repository.FindById(element.PersistentId) ?? repository.FindEquivalent(element);
                // This rewrites the caller's element id to the stored one, so the AddOrReplace
                // below replaces that element instead of adding a second one.
                if (stored != null && stored.PersistentId != element.PersistentId)
                {
                    element.PersistentId = stored.PersistentId;
                }
                // The clone is made once, after the first repository has aligned the id, and the
                // same copy object is stored in every repository.
                repository.AddOrReplace(copy = copy ?? element.Clone());
            }
        }

        /// <summary>Removes the element and its children; returns them as a repository of their own.</summary>
        public IInstrumentRepository Remove(ModelElement element)
        {
            // The removed elements are returned in a fresh, unregistered repository, so callers
            // can query them (children, parents) with the usual read methods.
            var removed = new InstrumentRepository();
            if (element == null)
            {
                return removed;
            }
            foreach (var repository in Repositories())
            {
                var target = repository.FindById(element.PersistentId) ?? repository.FindEquivalent(element);
                if (target == null)
                {
                    continue;
                }
                foreach (var e in repository.RemoveTree(target))
                {
                    // When the working and announced repositories are separate, both hold the same
                    // ids; only the first removed instance of each id is kept.
                    if (removed.FindById(e.PersistentId) == null)
                    {
                        removed.AddOrReplace(e);
                    }
                }
            }
            return removed;
        }
    }

    /// <summary>
    /// Hands out logical unit numbers.
    /// </summary>
    public class LUManager
    {
        /// <summary>
        /// LUs are handed out in the range 0 to 9999.
        /// </summary>
        private const int MaxLu = 10000;
        private readonly HashSet<int> mReserved = new HashSet<int>();

        /// <summary>Reserves the requested LU, or the next free one above it when taken; returns the LU reserved.</summary>
        public int ReserveLu(int requested)
        {
            lock (mReserved)
            {
                // A negative request starts the search at 0. Example: with 3 and 4 reserved, a
                // request for 3 returns 5 and reserves it.
                for (var lu = Math.Max(requested, 0); lu < MaxLu; lu++)
                {
                    if (mReserved.Add(lu))
                    {
                        return lu;
                    }
                }
                // All values from the start value up to 9999 are taken; nothing is reserved.
                return -1;
            }
        }

        public int ReserveLu(string requested)
        {
            int lu;
            // A string that does not parse as an integer asks for 0, which gives the lowest free
            // LU.
            return ReserveLu(int.TryParse(requested, out lu) ? lu : 0);
        }

        public void ReleaseLu(int lu)
        {
            lock (mReserved)
            {
                mReserved.Remove(lu);
            }
        }

        public void ReleaseLu(string lu)
        {
            int value;
            // An unparsable string releases nothing.
            if (int.TryParse(lu, out value))
            {
                ReleaseLu(value);
            }
        }

        public bool ContainsLu(int lu)
        {
            lock (mReserved)
            {
                return mReserved.Contains(lu);
            }
        }

        public bool ContainsLu(string lu)
        {
            int value;
            // An unparsable string counts as not reserved.
            return int.TryParse(lu, out value) && ContainsLu(value);
        }
    }

    /// <summary>
    /// Hands out interface ids (e.g. GPIB0, GPIB1): a taken id is replaced by the same prefix with the next free number.
    /// </summary>
    public class InterfaceIdManager
    {
        /// <summary>
        /// The lazy prefix leaves all trailing digits to the second group: "USB12" splits into
        /// "USB" and 12.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^(.*?)(\d+)$");
        /// <summary>
        /// Ids compare case-insensitively, so "gpib0" collides with "GPIB0".
        /// </summary>
        private readonly HashSet<string> mReserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string ReserveInterfaceId(string requested)
        {
            // Null or empty requests come back unchanged and are not reserved.
            if (string.IsNullOrEmpty(requested))
            {
                return requested;
            }
            lock (mReserved)
            {
                if (mReserved.Add(requested))
                {
                    return requested;
                }
                var match = IdPattern.Match(requested);
                // An id with no trailing digits keeps its whole text as prefix and starts
                // numbering at 1: with "LAN" taken, the result is "LAN1".
                var prefix = match.Success ? match.Groups[1].Value : requested;
                var number = match.Success ? int.Parse(match.Groups[2].Value) : 0;
                // Example: with GPIB0 and GPIB1 taken, a request for GPIB0 tries GPIB1, then
                // reserves and returns GPIB2.
                for (var n = number + 1; n < int.MaxValue; n++)
                {
                    var candidate = prefix + n;
                    if (mReserved.Add(candidate))
                    {
                        return candidate;
                    }
                }
                return requested;
            }
        }

        public void ReleaseInterfaceId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            lock (mReserved)
            {
                mReserved.Remove(id);
            }
        }

        public bool ContainsInterfaceId(string id)
        {
            lock (mReserved)
            {
                return !string.IsNullOrEmpty(id) && mReserved.Contains(id);
            }
        }
    }
}
