using System;
using System.Collections.Generic;
using System.Threading;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>An io-agent: one kind of instrument interface (LAN, USB, GPIB, ...).</summary>
    public interface IIoAgent
    {
        string AgentId { get; }
        void Initialize();
    }

    /// <summary>Finds the elements below a discovery root.</summary>
    public interface IDiscoveryStrategy
    {
        IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model);
    }

    /// <summary>Checks that an element is reachable and reports its state.</summary>
    public interface IVerifyStrategy
    {
        ModelElement DoVerify(ModelElement element, IInstrumentRepository model);
    }

    /// <summary>Verification a user asked for.</summary>
    public interface IManuallyVerifyStrategy
    {
        ModelElement DoManuallyVerify(ModelElement element, IInstrumentRepository model);
    }

    /// <summary>An agent's own merge of an element into the model; it reports its decision through mergeAction.</summary>
    public interface IMergeStrategy
    {
        void DoMerge(WorkItem work, IInstrumentRepository model, Action<WorkItem, MergeActions> mergeAction);
    }

    /// <summary>An agent that owns interfaces: auto-configuration and persistence of its elements.</summary>
    public interface IInterfaceAgent
    {
        string AgentName { get; }
        string VisaIntfaceType { get; }
        bool EnableExportDefault { get; }
        int AutoConfigurePriority { get; }
        bool CanReconstitute(InterfaceDataRecord raw);
        bool CanReconstitute(DeviceDataRecord raw);
        ModelInterface ReconstituteInterface(InterfaceDataRecord raw);
        ModelDevice ReconstituteDevice(DeviceDataRecord raw);
        InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc);
        DeviceDataRecord CreateDeviceRepresentation(ModelDevice device);
        IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model);
    }

    /// <summary>Elements a user may add, edit or delete by hand.</summary>
    public interface IManuallyAdd
    {
        IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model);
        IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model);
        ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model);
        IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model);
        IMetaDictionary GetEditableParameters(string deviceName, IInstrumentRepository model);
        IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model);
    }

    /// <summary>Called before a user-added or edited interface goes into the engine.</summary>
    public interface IInterfaceAddEditStrategy
    {
        ModelElement DoPreInterfaceAddEdit(ModelElement element, IInstrumentRepository model);
    }

    /// <summary>Called before a refresh of the agent's elements.</summary>
    public interface IPreRefresh
    {
        void DoPreRefresh(IInstrumentRepository model);
    }

    /// <summary>Called after the model update of one of the agent's elements.</summary>
    public interface IUpdatePost
    {
        void Post();
    }

    /// <summary>An agent whose devices sit on no interface.</summary>
    public interface INonTraditionalAgent
    {
    }

    /// <summary>Told when an element was committed to the model.</summary>
    public interface INeedDataCommitNotification
    {
        void ElementAdded(ModelElement element);
        void ElementUpdated(ModelElement element);
        void ElementDeleted(ModelElement element);
    }

    /// <summary>Announcements an agent shows the user.</summary>
    public interface IAdvertiseMessages
    {
        IEnumerable<MessageRecord> GetAnnouncements(IInstrumentRepository model);
    }

    /// <summary>Sees every element the model update commits (and may adjust it).</summary>
    public interface IModelElementChangeListener
    {
        void TryProcess(ModelElement element);
    }

    /// <summary>A background watcher of an agent.</summary>
    public interface IDiscoveryBackgroundProcess
    {
        string AgentName { get; }
        void StartBackgroundProcessing(CancellationToken token);
        void Pause();
        void Resume();
    }

    /// <summary>A server-internal agent (no interface of its own).</summary>
    public interface IInternalAgent
    {
        void Initialize();
        void StartBackgroundProcessing(CancellationToken token);
    }

    /// <summary>Parameter names of the agents' manual add/edit representations.</summary>
    public static class EnumHardwareIds
    {
        public static class GpibAgent
        {
            public const string DeviceIdentifier = "DeviceIdentifier";
            public const string UsedAddressesOnThisInterface = "UsedAddressesOnThisInterface";
        }
    }

    /// <summary>Where a remote search looks.</summary>
    public enum FindScope
    {
        Local,
        Remote,
    }

    /// <summary>A remote IO server found by a search.</summary>
    public class RemoteInfo
    {
        public string Hostname { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string RemoteName { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
    }

    /// <summary>Finds remote IO servers (and their interfaces) of one kind on the network (ConnectionExpert.Server.Components.RemoteInterfaceFinder registers it).</summary>
    public interface IRemoteInterfaceFinder
    {
        IEnumerable<RemoteInfo> DiscoverServers(VisaInterfaceType interfaceType, string localSiclLanName, Action<RemoteInfo> progress);
        IEnumerable<RemoteInfo> CancelFind();
    }

    /// <summary>Agents that search remote IO servers for devices.</summary>
    public interface IFindAvailableRemoteDevices
    {
        IEnumerable<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName);
        void PublishProgressMessageTarget(Action<RemoteInfo> callback);
        IEnumerable<RemoteInfo> CancelFind();
    }

    /// <summary>The hardware half of an agent (a configuration DLL wrapper).</summary>
    public interface IConfigDll
    {
        string AgentId { get; }
        string TulipDriverName { get; }
        int GetAgentVersion();
        bool InitializeDll();
        void UninitializeDll();
        IEnumerable<ModelInterface> GetAvailableInterfaces();
        IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface);
        void VerifyElement(ModelElement element);
        bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface);
    }

    /// <summary>
    /// Base of the io-agents: identity, discovery stage, and the name/value mapping of the common element properties.
    /// </summary>
    public abstract class IoAgentBase : IIoAgent
    {
        public abstract string AgentId { get; }

        public abstract DiscoveryStage Stage { get; }

        public abstract void Initialize();

        public static void AddCommonInterfacePropertiesAsNVPairs(ModelInterface element, ConfigDataRecord record)
        {
            AddCommonElementProperties(element, record);
            record.AddProperty("RecordType", "Interface");
            record.AddProperty("VisaName", element.VisaInterfaceId);
            record.AddProperty("Name", element.SiclInterfaceId);
            record.AddProperty("LU", element.LogicalUnit);
            record.AddProperty("Interface", element.TulipDriverName);
            record.AddProperty("VisaIntfType", element.VisaInterfaceType.ToString());
            record.AddProperty("FriendlyName", element.FriendlyName);
            record.AddProperty("AutoDiscoverDevices", element.AutoDiscoverDevices.ToString());
            record.AddProperty("AutoPollForDevices", element.AutoPollForDevices.ToString());
            record.AddProperty("ExplicitUserAutoPollOverride", element.ExplicitUserAutoPollOverride.ToString());
            record.AddProperty("Exported", element.Exported.ToString());
        }

        public static void ExtractCommonInterfacePropertiesFromNVPairs(ConfigDataRecord record, ModelInterface element)
        {
            ExtractCommonElementProperties(record, element);
            element.VisaInterfaceId = record.GetString("VisaName", element.VisaInterfaceId);
            element.SiclInterfaceId = record.GetString("Name", element.SiclInterfaceId);
            element.MainBoardNumber = new VisaInfo(element.VisaInterfaceId).BoardNumber;
            element.LogicalUnit = record.GetString("LU", element.LogicalUnit);
            element.TulipDriverName = record.GetString("Interface", element.TulipDriverName);
            element.FriendlyName = record.GetString("FriendlyName", element.FriendlyName);
            element.AutoDiscoverDevices = record.GetBool("AutoDiscoverDevices", element.AutoDiscoverDevices);
            element.AutoPollForDevices = record.GetBool("AutoPollForDevices", element.AutoPollForDevices);
            element.ExplicitUserAutoPollOverride = record.GetBool("ExplicitUserAutoPollOverride", element.ExplicitUserAutoPollOverride);
            element.Exported = record.GetBool("Exported", element.Exported);
        }

        public static void AddCommonDevicePropertiesAsNVPairs(ModelDevice element, ConfigDataRecord record)
        {
            AddCommonElementProperties(element, record);
            record.AddProperty("RecordType", element.GetType().Name);
            record.AddProperty("ParentId", element.ParentId);
            record.AddProperty("VisaAddress", element.VisaName);
            record.AddProperty("SiclAddress", element.SiclAddress);
            record.AddProperty("Manufacturer", element.Manufacturer);
            record.AddProperty("ModelNumber", element.ModelNumber);
            record.AddProperty("SerialNumber", element.SerialNumber);
            record.AddProperty("FirmwareRevision", element.FirmwareRevision);
            record.AddProperty("DeviceAutoIdentify", element.AutoIdentify.ToString());
            record.AddProperty("LastKnownParentVisaName", element.LastKnownParentVisaName);
        }

        public static void ExtractCommonDevicePropertiesFromNVPairs(ConfigDataRecord record, ModelDevice element)
        {
            ExtractCommonElementProperties(record, element);
            // The device's interface: "ParentId", or "ParentHashKey" as the client's editors and the registry store name it.
            element.ParentId = record.GetString("ParentId", record.GetString("ParentHashKey", element.ParentId));
            element.VisaName = record.GetString("VisaAddress", element.VisaName);
            element.SiclAddress = record.GetString("SiclAddress", element.SiclAddress);
            element.Manufacturer = record.GetString("Manufacturer", element.Manufacturer);
            element.ModelNumber = record.GetString("ModelNumber", element.ModelNumber);
            element.SerialNumber = record.GetString("SerialNumber", element.SerialNumber);
            element.FirmwareRevision = record.GetString("FirmwareRevision", element.FirmwareRevision);
            element.AutoIdentify = record.GetBool("DeviceAutoIdentify", element.AutoIdentify);
            element.LastKnownParentVisaName = record.GetString("LastKnownParentVisaName", element.LastKnownParentVisaName);
        }

        private static void AddCommonElementProperties(ModelElement element, ConfigDataRecord record)
        {
            record.AddProperty("PersistentId", element.PersistentId);
            record.AddProperty("AgentName", element.AgentName);
            record.AddProperty("Description", element.Description);
            record.AddProperty("StaticallyDefined", element.StaticallyDefined.ToString());
        }

        private static void ExtractCommonElementProperties(ConfigDataRecord record, ModelElement element)
        {
            var id = record.GetString("PersistentId");
            element.PersistentId = string.IsNullOrEmpty(id) ? (string.IsNullOrEmpty(record.Key) ? element.PersistentId : record.Key) : id;
            element.PersistentIdOriginal = element.PersistentId;
            element.AgentName = record.GetString("AgentName", element.AgentName);
            element.Description = record.GetString("Description", element.Description);
            element.StaticallyDefined = record.GetBool("StaticallyDefined", element.StaticallyDefined);
        }
    }

    /// <summary>
    /// Base of the agents' background watchers: start on a token, pause and resume.
    /// </summary>
    public abstract class DiscoveryBackgroundProcess : IDiscoveryBackgroundProcess
    {
        /// <summary>True while paused; the watchers skip their work then.</summary>
        protected bool mPausing;

        public abstract string AgentName { get; }

        public abstract void StartBackgroundProcessing(CancellationToken token);

        public virtual void Pause()
        {
            mPausing = true;
        }

        public virtual void Resume()
        {
            mPausing = false;
        }
    }
}
