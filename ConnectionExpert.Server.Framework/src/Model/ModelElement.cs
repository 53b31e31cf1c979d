/*
 * Holds the server's instrument model: elements that are interfaces or devices, each with
 * identity, a parent link, status flags, a case-insensitive property bag and a set of user
 * messages. Copying runs through the virtual CopyDataTo chain, where each subclass first calls the
 * base and then copies its own fields, and Clone builds the instance for that chain to fill.
 * IsSameState is layered the same way for change detection, while IsEquivalent matches only by
 * type and VISA name. The message collection locks its own list so messages can be added and read
 * from several threads, and the extension methods read typed properties and derive keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// A message for the user (e.g. a mitigation): a message id, a format id, a context and the format's parameters.
    /// </summary>
    public class MessageRecord
    {
        /// <summary>
        /// Context and Parameters start empty and are filled after construction, through the
        /// Context setter and AddParameter.
        /// </summary>
        public MessageRecord(string messageId, string messageFormatId)
        {
            MessageId = messageId;
            MessageFormatId = messageFormatId;
        }

        public string MessageId { get; set; }

        public string MessageFormatId { get; set; }

        public string Context { get; set; } = string.Empty;

        public List<string> Parameters { get; } = new List<string>();

        public void AddParameter(string parameter)
        {
            Parameters.Add(parameter);
        }

        /// <summary>
        /// Parameters of the copy is a new list holding the same strings, so adding to it leaves
        /// this record untouched.
        /// </summary>
        public MessageRecord Clone()
        {
            var copy = new MessageRecord(MessageId, MessageFormatId) { Context = Context };
            copy.Parameters.AddRange(Parameters);
            return copy;
        }

        /// <summary>
        /// Records match only when ids, format id, context and parameters are equal, with
        /// parameters in the same order; ["a","b"] and ["b","a"] differ. A null other gives false.
        /// </summary>
        public bool IsSame(MessageRecord other)
        {
            return other != null && MessageId == other.MessageId && MessageFormatId == other.MessageFormatId && Context == other.Context
                && Parameters.SequenceEqual(other.Parameters);
        }
    }

    /// <summary>
    /// The mitigation messages an element carries.
    /// </summary>
    public class MitigationMessageCollection
    {
        /// <summary>
        /// Every access to the list happens under a lock on the list itself, and callers only
        /// receive copies, so no method here hands out the shared list.
        /// </summary>
        private readonly List<MessageRecord> mMessages = new List<MessageRecord>();

        public void AddMitigation(MessageRecord message)
        {
            lock (mMessages)
            {
                // Duplicates, judged by MessageRecord.IsSame, are dropped silently, so adding the
                // same message twice keeps one entry; the check and the add sit in one lock so two
                // threads cannot both add it.
                if (!mMessages.Any(m => m.IsSame(message)))
                {
                    mMessages.Add(message);
                }
            }
        }

        public List<MessageRecord> GetAllMessages()
        {
            lock (mMessages)
            {
                // ToList copies the list, so the result can be changed or iterated while other
                // threads add or clear; the records themselves are shared, not copied.
                return mMessages.ToList();
            }
        }

        public List<MessageRecord> FindMessagesByName(string messageId)
        {
            lock (mMessages)
            {
                return mMessages.Where(m => m.MessageId == messageId).ToList();
            }
        }

        public void Clear()
        {
            lock (mMessages)
            {
                mMessages.Clear();
            }
        }

        /// <summary>
        /// The target is cleared first, then given clones of a snapshot of this list; each lock is
        /// taken separately, so two collections' locks are never held together. Cloning keeps later
        /// edits to one element's records out of the other's.
        /// </summary>
        internal void CopyTo(MitigationMessageCollection target)
        {
            target.Clear();
            foreach (var message in GetAllMessages())
            {
                target.AddMitigation(message.Clone());
            }
        }

        internal bool IsSame(MitigationMessageCollection other)
        {
            var mine = GetAllMessages();
            var theirs = other.GetAllMessages();
            // Order matters: the same records added in a different order compare as different. The
            // count check comes first because Zip stops at the shorter list.
            return mine.Count == theirs.Count && mine.Zip(theirs, (a, b) => a.IsSame(b)).All(x => x);
        }
    }

    /// <summary>
    /// An element of the instrument model (an interface or a device): identity, parent, state and a property bag.
    /// </summary>
    public class ModelElement
    {
        /// <summary>
        /// Keys ignore case, so "VisaName" and "visaname" name the same property; copies keep this
        /// comparer.
        /// </summary>
        private Dictionary<string, object> mProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The parent is held both as a reference and as an id; the ParentId and Parent setters
        /// keep the two in step.
        /// </summary>
        private ModelElement mParent;
        private string mParentId = string.Empty;
        private string mVisaName = string.Empty;
        private string mSiclAddress = string.Empty;
        private bool mStaticallyDefined;
        private MitigationMessageCollection mMitigationMessages = new MitigationMessageCollection();

        public ModelElement()
        {
            // Each new element gets a fresh GUID string; PersistentIdOriginal starts equal to it
            // and is not touched when PersistentId is later reassigned.
            PersistentId = Guid.NewGuid().ToString();
            PersistentIdOriginal = PersistentId;
        }

        public string PersistentId { get; set; }

        public string PersistentIdOriginal { get; set; }

        public string ParentId
        {
            // A linked parent wins, so its current PersistentId shows even if it changed after
            // linking; without one the stored id is used.
            get { return mParent != null ? mParent.PersistentId : mParentId; }
            set
            {
                // Null becomes empty. A linked parent with a different id is unlinked: with Parent
                // having id "A", setting ParentId to "B" clears Parent, and ParentId then returns
                // "B".
                mParentId = value ?? string.Empty;
                if (mParent != null && mParent.PersistentId != mParentId)
                {
                    mParent = null;
                }
            }
        }

        public ModelElement Parent
        {
            get { return mParent; }
            set
            {
                // Setting null drops the reference but keeps the last stored id, so ParentId still
                // returns the former parent's id.
                mParent = value;
                if (value != null)
                {
                    mParentId = value.PersistentId;
                }
            }
        }

        public string AgentName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public virtual string VisaName
        {
            get { return mVisaName; }
            // Null is stored as empty, so this property never reads null at this level.
            set { mVisaName = value ?? string.Empty; }
        }

        public virtual string SiclAddress
        {
            get { return mSiclAddress; }
            set { mSiclAddress = value ?? string.Empty; }
        }

        private string mElementType;

        /// <summary>The kind of element; the class name unless a subclass names it.</summary>
        public string ElementType
        {
            // With nothing set, or after setting null, the runtime class name is used, so a
            // ModelDevice reports "ModelDevice".
            get { return mElementType ?? GetType().Name; }
            set { mElementType = value; }
        }

        public bool Verified { get; set; }

        public bool Failed { get; set; }

        public string FailedReason { get; set; } = string.Empty;

        public bool Warning { get; set; }

        public string WarningReason { get; set; } = string.Empty;

        public bool Deleted { get; set; }

        public bool New { get; set; }

        public bool Dirty { get; set; }

        public bool Hidden { get; set; }

        public bool Disabled { get; set; }

        public virtual bool StaticallyDefined
        {
            get { return mStaticallyDefined; }
            set { mStaticallyDefined = value; }
        }

        public virtual ElementDisplayState DisplayState { get; set; }

        public MitigationMessageCollection MitigationMessages
        {
            get { return mMitigationMessages; }
        }

        public IDictionary<string, object> Properties
        {
            get { return mProperties; }
        }

        public bool HasProperty(string name)
        {
            return mProperties.ContainsKey(name);
        }

        public object GetProperty(string name)
        {
            object value;
            // A missing key and a key stored with null both answer null.
            return mProperties.TryGetValue(name, out value) ? value : null;
        }

        public T GetProperty<T>(string name)
        {
            return GetProperty(name, default(T));
        }

        public T GetProperty<T>(string name, T defaultValue)
        {
            object value;
            // Missing or null values give defaultValue; a value already of type T is returned as
            // is, and anything else is converted below.
            if (!mProperties.TryGetValue(name, out value) || value == null)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            try
            {
                // Enums parse from the value's text ignoring case, so a stored "windows" read as
                // OsPlatform gives Windows. Other types go through Convert.ChangeType with the
                // invariant culture, so a stored "5" read as int gives 5, and "1.5" reads the same
                // on every locale.
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), value.ToString(), true);
                }
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A failed parse or conversion, such as "abc" read as int, falls back to
                // defaultValue instead of throwing.
                return defaultValue;
            }
        }

        public void SetProperty(string name, object value)
        {
            // Overwrites any value under the same key in any letter case; storing null keeps the
            // key, so HasProperty stays true while GetProperty answers null.
            mProperties[name] = value;
        }

        public void RemoveProperty(string name)
        {
            mProperties.Remove(name);
        }

        public string GetString(string name)
        {
            object value = GetProperty(name);
            // Missing and null both read as an empty string; other values go through ToString.
            return value == null ? string.Empty : value.ToString();
        }

        public bool ElementIsMyChild(ModelElement element)
        {
            // Compares the child's ParentId with this id ignoring case; an element with an empty
            // ParentId is nobody's child.
            return element != null && !string.IsNullOrEmpty(element.ParentId)
                && string.Equals(element.ParentId, PersistentId, StringComparison.OrdinalIgnoreCase);
        }

        public bool ElementIsMyParent(ModelElement element)
        {
            return element != null && element.ElementIsMyChild(this);
        }

        /// <summary>
        /// A copy with the same identity and state.
        /// </summary>
        public virtual ModelElement Clone()
        {
            // MemberwiseClone keeps the runtime type and copies every field. The message
            // collection must be replaced before CopyDataTo, which clears and fills the target's
            // existing collection; sharing it would clear this element's own messages.
            var element = (ModelElement)MemberwiseClone();
            element.mProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            element.mMitigationMessages = new MitigationMessageCollection();
            CopyDataTo(element);
            return element;
        }

        public void CopyTo(ModelElement element)
        {
            // Copies into an existing element, overwriting its identity and state; a subclass's
            // fields copy too when the target is of that subclass.
            CopyDataTo(element);
        }

        protected virtual void CopyDataTo(ModelElement element)
        {
            // A null target is ignored without error.
            if (element == null)
            {
                return;
            }
            element.PersistentId = PersistentId;
            element.PersistentIdOriginal = PersistentIdOriginal;
            // The parent reference is copied, not cloned, so both elements point to the same
            // parent object.
            element.mParent = mParent;
            element.mParentId = mParentId;
            element.AgentName = AgentName;
            element.Description = Description;
            element.mVisaName = mVisaName;
            element.mSiclAddress = mSiclAddress;
            element.Verified = Verified;
            element.Failed = Failed;
            element.FailedReason = FailedReason;
            element.Warning = Warning;
            element.WarningReason = WarningReason;
            element.Deleted = Deleted;
            element.New = New;
            element.Dirty = Dirty;
            element.Hidden = Hidden;
            element.Disabled = Disabled;
            element.mStaticallyDefined = mStaticallyDefined;
            element.DisplayState = DisplayState;
            // The dictionary is new but its values are the same objects, so a mutable value stored
            // in a property is shared between the copies.
            element.mProperties = new Dictionary<string, object>(mProperties, StringComparer.OrdinalIgnoreCase);
            mMitigationMessages.CopyTo(element.mMitigationMessages);
        }

        /// <summary>
        /// True when the element stands for the same thing (same kind and same VISA name).
        /// </summary>
        public virtual bool IsEquivalent(ModelElement element)
        {
            // Equivalence ignores identity and state: two elements of exactly the same class whose
            // VISA names match ignoring case are equivalent even with different PersistentIds, and
            // a derived class never matches its base.
            return element != null && element.GetType() == GetType()
                && string.Equals(element.VisaName, VisaName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the element holds the same state (what a client would see).
        /// </summary>
        public virtual bool IsSameState(ModelElement element)
        {
            if (element == null || element.GetType() != GetType())
            {
                return false;
            }
            // Compares through the getters, so a linked parent's live id counts, and strings
            // compare with exact case. New, Dirty and DisplayState are not compared.
            return element.PersistentId == PersistentId
                && element.ParentId == ParentId
                && element.AgentName == AgentName
                && element.Description == Description
                && element.VisaName == VisaName
                && element.SiclAddress == SiclAddress
                && element.Verified == Verified
                && element.Failed == Failed
                && element.FailedReason == FailedReason
                && element.Warning == Warning
                && element.WarningReason == WarningReason
                && element.Deleted == Deleted
                && element.Hidden == Hidden
                && element.Disabled == Disabled
                && element.StaticallyDefined == StaticallyDefined
                && SameProperties(element)
                && mMitigationMessages.IsSame(element.mMitigationMessages);
        }

        private bool SameProperties(ModelElement element)
        {
            // Counts are compared first so a key present only in the other bag is caught; values
            // compare with object.Equals, so boxed values of the same type and value match.
            if (element.mProperties.Count != mProperties.Count)
            {
                return false;
            }
            foreach (var pair in mProperties)
            {
                object other;
                if (!element.mProperties.TryGetValue(pair.Key, out other) || !Equals(pair.Value, other))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", ElementType, VisaName, PersistentId);
        }
    }

    /// <summary>
    /// An interface (a bus or connection that devices hang on).
    /// </summary>
    public class ModelInterface : ModelElement
    {
        public ModelInterface()
        {
            // An interface starts with no device limit and with automatic discovery, discovery and
            // export switched on.
            DeviceCapacity = -1;
            AutoDiscoverDevices = true;
            DeviceDiscoveryEnabled = true;
            Exported = true;
        }

        public override string VisaName
        {
            // An empty stored name falls back to VisaInterfaceId: with none set and
            // VisaInterfaceId "GPIB0", VisaName reads "GPIB0". Setting an empty name restores the
            // fallback.
            get { return string.IsNullOrEmpty(base.VisaName) ? VisaInterfaceId : base.VisaName; }
            set { base.VisaName = value; }
        }

        public virtual string VisaInterfaceId { get; set; } = string.Empty;

        public string SiclInterfaceId { get; set; } = string.Empty;

        public string LogicalUnit { get; set; } = string.Empty;

        public string TulipDriverName { get; set; } = string.Empty;

        public string FriendlyName { get; set; } = string.Empty;

        public bool AutoDiscoverDevices { get; set; }

        public bool AutoPollForDevices { get; set; }

        public bool ExplicitUserAutoPollOverride { get; set; }

        public bool DeviceDiscoveryEnabled { get; set; }

        public bool Exported { get; set; }

        public bool LegacyRegistrySupported { get; set; }

        public bool IsRemoteInterface { get; set; }

        public bool RebootRequired { get; set; }

        public bool RemotelyShared { get; set; }

        public bool SupportsBackplane { get; set; }

        public bool SupportsIntfc { get; set; }

        public bool SupportsMemacc { get; set; }

        /// <summary>How many devices may hang on the interface (negative: no limit).</summary>
        public int DeviceCapacity { get; set; }

        public int MainBoardNumber { get; set; }

        public bool SpecialHandlingNeedToClaimVisaIdInUse { get; set; }

        public string SpecialHandlingPersistentIdOfConflictWinner { get; set; } = string.Empty;

        public string SpecialHandlingPersistentIdOfConflictLoser { get; set; } = string.Empty;

        public virtual VisaInterfaceType VisaInterfaceType
        {
            // These base capability members answer fixed values; subclasses override them to
            // describe their own kind of interface.
            get { return default(VisaInterfaceType); }
        }

        public virtual string RequiredParentInterfaceId
        {
            get { return string.Empty; }
        }

        public virtual bool ManuallyAddingDevicesAllowed
        {
            get { return true; }
        }

        public virtual bool ComputerStandardInterface
        {
            get { return false; }
        }

        public override ModelElement Clone()
        {
            // Builds a fresh ModelInterface rather than using MemberwiseClone, so a subclass that
            // does not override Clone is copied as a plain ModelInterface.
            var element = new ModelInterface();
            CopyDataTo(element);
            return element;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            // A target that is not an interface still got the base fields, and nothing more is
            // copied.
            var target = element as ModelInterface;
            if (target == null)
            {
                return;
            }
            target.VisaInterfaceId = VisaInterfaceId;
            target.SiclInterfaceId = SiclInterfaceId;
            target.LogicalUnit = LogicalUnit;
            target.TulipDriverName = TulipDriverName;
            target.FriendlyName = FriendlyName;
            target.AutoDiscoverDevices = AutoDiscoverDevices;
            target.AutoPollForDevices = AutoPollForDevices;
            target.ExplicitUserAutoPollOverride = ExplicitUserAutoPollOverride;
            target.DeviceDiscoveryEnabled = DeviceDiscoveryEnabled;
            target.Exported = Exported;
            target.LegacyRegistrySupported = LegacyRegistrySupported;
            target.IsRemoteInterface = IsRemoteInterface;
            target.RebootRequired = RebootRequired;
            target.RemotelyShared = RemotelyShared;
            target.SupportsBackplane = SupportsBackplane;
            target.SupportsIntfc = SupportsIntfc;
            target.SupportsMemacc = SupportsMemacc;
            target.DeviceCapacity = DeviceCapacity;
            target.MainBoardNumber = MainBoardNumber;
            target.SpecialHandlingNeedToClaimVisaIdInUse = SpecialHandlingNeedToClaimVisaIdInUse;
            target.SpecialHandlingPersistentIdOfConflictWinner = SpecialHandlingPersistentIdOfConflictWinner;
            target.SpecialHandlingPersistentIdOfConflictLoser = SpecialHandlingPersistentIdOfConflictLoser;
        }

        public override bool IsSameState(ModelElement element)
        {
            var other = element as ModelInterface;
            // base.IsSameState already demands the same runtime type, so other is non-null
            // whenever the base check passes.
            return base.IsSameState(element) && other != null
                && other.VisaInterfaceId == VisaInterfaceId
                && other.SiclInterfaceId == SiclInterfaceId
                && other.LogicalUnit == LogicalUnit
                && other.TulipDriverName == TulipDriverName
                && other.FriendlyName == FriendlyName
                && other.AutoDiscoverDevices == AutoDiscoverDevices
                && other.AutoPollForDevices == AutoPollForDevices
                && other.ExplicitUserAutoPollOverride == ExplicitUserAutoPollOverride
                && other.DeviceDiscoveryEnabled == DeviceDiscoveryEnabled
                && other.Exported == Exported
                && other.RebootRequired == RebootRequired
                && other.RemotelyShared == RemotelyShared
                && other.MainBoardNumber == MainBoardNumber;
        }
    }

    /// <summary>
    /// A device (an address of an instrument) on an interface.
    /// </summary>
    public class ModelDevice : ModelElement
    {
        private string mManufacturer = string.Empty;
        private string mModelNumber = string.Empty;
        private string mSerialNumber = string.Empty;
        private string mFirmwareRevision = string.Empty;
        private string mLastKnownParentVisaName = string.Empty;
        private string mLastKnownParentSiclInterfaceId = string.Empty;
        /// <summary>
        /// A new device starts with automatic identification on.
        /// </summary>
        private bool mAutoIdentify = true;

        public virtual string Manufacturer
        {
            get { return mManufacturer; }
            set { mManufacturer = value ?? string.Empty; }
        }

        public virtual string ModelNumber
        {
            get { return mModelNumber; }
            set { mModelNumber = value ?? string.Empty; }
        }

        public virtual string SerialNumber
        {
            get { return mSerialNumber; }
            set { mSerialNumber = value ?? string.Empty; }
        }

        public virtual string FirmwareRevision
        {
            get { return mFirmwareRevision; }
            set { mFirmwareRevision = value ?? string.Empty; }
        }

        public virtual bool AutoIdentify
        {
            get { return mAutoIdentify; }
            set { mAutoIdentify = value; }
        }

        /// <summary>
        /// Groups the addresses of one instrument (the default instrument id).
        /// </summary>
        public virtual string InstrumentKey
        {
            // Built on every read from manufacturer, model, serial number and persistent id, so it
            // follows any change to those.
            get { return InstrumentIdHelper.GenerateInstrumentId(Manufacturer, ModelNumber, SerialNumber, PersistentId); }
        }

        public virtual string LastKnownParentVisaName
        {
            // A linked parent's current name wins; the stored value only answers while no parent
            // is linked, and the setter changes only that stored value.
            get { return Parent != null ? Parent.VisaName : mLastKnownParentVisaName; }
            set { mLastKnownParentVisaName = value ?? string.Empty; }
        }

        public virtual string LastKnownParentSiclInterfaceId
        {
            get
            {
                // Only an interface parent supplies a SICL id; any other parent, or none, falls
                // back to the stored value.
                var parent = Parent as ModelInterface;
                return parent != null ? parent.SiclInterfaceId : mLastKnownParentSiclInterfaceId;
            }
            set { mLastKnownParentSiclInterfaceId = value ?? string.Empty; }
        }

        public bool FavoriteConnection { get; set; }

        public bool IsManuallyVerify { get; set; }

        /// <summary>True when the device comes with a program of its own for the client.</summary>
        public virtual bool HasCustomUIProgram
        {
            get { return false; }
        }

        public SecurityStatus SecurityStatus { get; set; }

        public override ModelElement Clone()
        {
            var element = new ModelDevice();
            CopyDataTo(element);
            return element;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var target = element as ModelDevice;
            if (target == null)
            {
                return;
            }
            target.mManufacturer = mManufacturer;
            target.mModelNumber = mModelNumber;
            target.mSerialNumber = mSerialNumber;
            target.mFirmwareRevision = mFirmwareRevision;
            target.mAutoIdentify = mAutoIdentify;
            // The stored last-known values are copied, not the ones read through a linked parent.
            target.mLastKnownParentVisaName = mLastKnownParentVisaName;
            target.mLastKnownParentSiclInterfaceId = mLastKnownParentSiclInterfaceId;
            target.FavoriteConnection = FavoriteConnection;
            target.IsManuallyVerify = IsManuallyVerify;
            target.SecurityStatus = SecurityStatus;
        }

        public override bool IsSameState(ModelElement element)
        {
            var other = element as ModelDevice;
            return base.IsSameState(element) && other != null
                && other.Manufacturer == Manufacturer
                && other.ModelNumber == ModelNumber
                && other.SerialNumber == SerialNumber
                && other.FirmwareRevision == FirmwareRevision
                && other.AutoIdentify == AutoIdentify
                && other.FavoriteConnection == FavoriteConnection
                && other.SecurityStatus == SecurityStatus;
        }
    }

    /// <summary>
    /// Helpers on model elements.
    /// </summary>
    public static class ModelElementExtensions
    {
        private const string IsVxi11ServerProperty = "IsVxi11Server";

        public static T As<T>(this ModelElement element) where T : ModelElement
        {
            return element as T;
        }

        public static bool IsPxi(this ModelElement element)
        {
            // Checks the name's prefix ignoring case, so "pxi1" and "PXI1" both count.
            return element != null && element.VisaName.StartsWith("PXI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for a chassis (an element type named as one).</summary>
        public static bool IsChassis(this ModelElement element)
        {
            // Looks for "Chassis" anywhere in the element type, ignoring case, so a type named
            // "MyChassisInterface" matches.
            return element != null && element.ElementType.IndexOf("Chassis", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The element's parent in the given model.</summary>
        public static ModelElement GetParent(this ModelElement element, IInstrumentRepository model)
        {
            // With no model given the answer is null instead of an exception.
            return model == null ? null : model.GetParent(element);
        }

        public static bool VisaNameMatches(this ModelElement element, string visaName)
        {
            return element != null && string.Equals(element.VisaName, visaName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsVxi11Server(this ModelElement element)
        {
            // Read through GetProperty<bool> with false as default, so a missing key, a null value
            // or text that is not a bool reads as false, while a stored "True" string converts to
            // true.
            return element != null && element.GetProperty(IsVxi11ServerProperty, false);
        }

        public static void SetIsVxi11Server(this ModelElement element, bool value)
        {
            // Stores a boxed bool under the same key the getter reads.
            element.SetProperty(IsVxi11ServerProperty, value);
        }

        /// <summary>The default instrument key of a device: its agent, its instrument id and its interface.</summary>
        public static InstrumentKey GetInstrumentKey(this ModelDevice device)
        {
            // The key joins the agent name, the device's generated instrument id and its parent's
            // id; a null device gives null.
            return device == null ? null : new InstrumentKey { AgentName = device.AgentName, Id = device.InstrumentKey, ParentHashKey = device.ParentId };
        }
    }
}
