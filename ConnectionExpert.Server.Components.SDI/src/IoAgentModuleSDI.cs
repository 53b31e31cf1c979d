using Connectivity.Common;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Keysight.ConnectionExpert.Public;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectionExpert.Server.Components.SDI
{
    /// <summary>
    /// The main IO agent module for the SDI Agent.
    /// </summary>
    public class IoAgentModuleSdi : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy,
        IInterfaceAgent, INonTraditionalAgent, IManuallyAdd, IDiscoveryBackgroundProcess,
        ICustomRestrictedModelAccess, INeedDataCommitNotification
    {
        bool mPausing = false;

        public IoAgentModuleSdi(IServiceCollection services, IServiceProvider serviceProvider,
            ILoggerFactory loggerFactory)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));

            mServices = services;
            mServiceProvider = serviceProvider;
            mLoggerFactory = loggerFactory;
            mLogger = mLoggerFactory.CreateLogger<IoAgentModuleSdi>();
        }

        #region Private Members

        private readonly IServiceCollection mServices;
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;
        private readonly ILoggerFactory mLoggerFactory;
        private string _manuallyAddableDevicePrefix = string.Empty;
        private List<String> _manuallyAddableViewNames = new List<string>();
        private InterfaceIdManager _visaIdManager;
        private IAliasRepository mAliasRepository;
        private const string _manuallyAddableDeviceSuffix = " instrument";
        private const string _manuallyEditableDeviceInfix = " instrument ";
        private ICustomIoAgent _customSdiAgent;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceSdi).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceSdi).Name;

      

        #endregion Private Members

        #region Static Methods and Associated Properties

        public static string GetAgentId()
        {
            return "IoAgentSdi";
        }

        public static string GetTulipDriverName()
        {
            return null;
        }

        #endregion Static Methods and Associated Properties

        #region Public Properties and Methods

        /// <summary>
        /// Accessor for the associated custom SDI agent.  Only one custom SDI agent is allowed per
        /// configuration, so this property
        /// references a singleton object of interface type 'ICustomIoAgent'.
        /// </summary>
        public ICustomIoAgent CustomIoAgent => _customSdiAgent;

        public void Customize(ICustomIoAgent sdiAgent)
        {
            _customSdiAgent = sdiAgent;
            try
            {
                _customSdiAgent.InitializeModelAccess(this);
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
        }

        #region IoAgentBase Implemented Methods and Properties

        /// <summary>
        /// Retrieves the SDI agent name for consistency with the IONetworkAgent which doesn't use the
        /// interface.
        /// </summary>
        public override string AgentId
        {
            get
            {
                string res;
                if (CustomIoAgent != null)
                {
                    try
                    {
                        res = CustomIoAgent.AgentId;
                    }
                    catch (Exception ex)
                    {
                        string s = string.Format("Exception generated in IoAgentModuleSDI.AgentId.");
                        ex.Handle(mLogger, s);
                        res = GetAgentId();
                    }
                }
                else
                {
                    return GetAgentId();
                }
                return res;
            }
        }

        /// <summary>
        /// The SDI agent never discovers elements from VISA/SCPI.
        /// </summary>
        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryNonTraditional;

        public override void Initialize()
        {
            // Looking for InterfaceIdManager for VISA interface IDs
            _visaIdManager = mServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
            mAliasRepository = mServiceProvider.GetService<IAliasRepository>();

            mServices.TryRegisterType<ICustomIoAgentTranslatorService,
                CustomIoAgentTranslatorService>();

            // If the library hasn't been set for this agent skip initializing it.
            if (_customSdiAgent == null)
            {
                var serviceProvider = mServiceProvider.UpdateTranslators();
                serviceProvider.LoadAndInitCustomAgents();
                return;
            }

            try
            {
                var sdiConfig = _customSdiAgent.ConfigAccessor;
                var hwConfig = new HwConfigSdi(mLoggerFactory);
                hwConfig.Customize(sdiConfig, AgentId, this); // add SDI agent as related object

                // Register a single SDI agent with a single SDI agent name.
                mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
                mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
                mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
                mServices.TryRegisterInstance<INonTraditionalAgent>(AgentId, this);
                mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
                mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
                mServices.TryRegisterInstance<IDiscoveryBackgroundProcess>(AgentId, this);
                mServices.TryRegisterInstance<IConfigDll>(AgentId, hwConfig);
                mServices.TryRegisterInstance<INeedDataCommitNotification>(AgentId, this);
                mServices.Add<IInstrumentExtensionConverter, SdiInstrumentExtensionConverter>(AgentId);
                return;
            }
            catch (Exception ex)
            {
                string s = string.Format("Exception caught in Initialize. This agent was not registered.");
                ex.Handle(mLogger, s);
            }
        }

        // Set to true by DoDiscovery
        bool _doDiscoveryCalled = false;

        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            _doDiscoveryCalled = true;
            string s = $"DoDiscovery of {(discoveryRoot != null ? discoveryRoot.ToString() : "<null?")}";
            mLogger.LogInformation(s);

            var res = new List<ModelElement>();
            try
            {
                // if their config dll is present, they might be live on ioagent
                ModelInterfaceSdi nextInterface = discoveryRoot as ModelInterfaceSdi;
                var sdiConfig = mServiceProvider.GetService<IConfigDll>(AgentName);
                if (sdiConfig != null)
                {
                    sdiConfig.InitializeDll();
                    try
                    {
                        var interfaces = model.GetInterfaces()
                            .Where((ModelElement i) => { return i is ModelInterfaceSdi; })
                            .Select((ModelElement i) => { return i as ModelInterfaceSdi; }).ToArray();

                        if (nextInterface == null)
                        {
                            foreach (var intfc in interfaces )
                            {
                                if (intfc.AgentName.Equals (AgentId) || intfc.AgentName.Equals("IoAgentSdi"))
                                   InterfaceDoDiscovery(sdiConfig, intfc, model, res);
                            }
                        }
                        else
                        {
                            InterfaceDoDiscovery(sdiConfig, nextInterface, model, res);
                        }
                    }
                    finally
                    {
                        sdiConfig.UninitializeDll();
                    }
                }
            }
            catch (Exception ex)
            {
                string s1 = string.Format("Exception trapped in IoAgentModuleSDI.Dodiscovery.");
                ex.Handle(mLogger, s1);
            }
            return res;
        }

        private void InterfaceDoDiscovery(IConfigDll sdiConfig, ModelElement modelInterface,
            IInstrumentRepository model, List<ModelElement> list)
        {
            var intfc = modelInterface as ModelInterfaceSdi;
            if (intfc != null)
            {
                var res = (ModelInterfaceSdi)intfc.Clone();

                if (InterfaceIsPresent(sdiConfig, res))
                {
                    // report interface again in case interface has changed
                    list.Add(res);

                    // Add/Update/Delete List of instruments
                    FindAndUpdateDevices(sdiConfig, list, intfc, model);
                }
                else
                {
                    // strange -- how did we get an IO agent reference to an interface that's not
                    // there, but there in the model?
                    mLogger.LogInformation($"{modelInterface} interface is not present.");

                    // if we can't find the interface, then, the interface is gone.
                    res.Failed = true;
                    list.Add(res);

                    // mark the devices as failed, too
                    foreach (var childDevice in model.GetDevices())
                    {
                        if (childDevice.ElementIsMyParent(res))
                        {
                            var dev = (ModelDeviceSdi) childDevice.Clone();
                            dev.Failed = true;
                            list.Add(dev);
                        }
                    }
                }
            }
        }

        private void FindAndUpdateDevices(IConfigDll sdiConfig, List<ModelElement> list,
            ModelInterface interfaceElement, IInstrumentRepository model)
        {
            try
            {
                // Clone the ones we already have for this interface since the model will take care of removing the
                // ones that are deleted.
                var readOnlyModelSdiDevices = model.GetElementsForAgent(AgentId)
                    .Where((ModelElement e) => { return e is ModelDeviceSdi; })
                    .Select((ModelElement e) => { return e.Clone() as ModelDeviceSdi; }).ToList();

                var availableList = new List<ModelDevice>(sdiConfig.GetAvailableDevices(interfaceElement));
                mLogger.LogInformation($"IoAgentModuleSdi.FindAndUpdateDevices: device count={availableList.Count}");

                foreach (var readOnlyModelDevice in readOnlyModelSdiDevices)
                {
                    var found = false;
                    foreach (var availableDevice in availableList)
                    {
                        if (availableDevice.IsEquivalent(readOnlyModelDevice))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        readOnlyModelDevice.Verified = false;
                        // mark it as failed so that model updater will call update which will delete it from the model representation.
                        readOnlyModelDevice.Failed = true;
                        list.Add(readOnlyModelDevice);
                        mLogger.LogInformation($"Deleting {readOnlyModelDevice.VisaName}; not in custom config.",
                            "IoAgentModuleSdi.FindAndUpdateDevices");
                    }
                }

                foreach (var availableDevice in availableList)
                {
                    availableDevice.Failed = false;
                    availableDevice.New = true;
                    availableDevice.Verified = true;
                    availableDevice.ParentId = interfaceElement.PersistentId;
                    availableDevice.Parent = interfaceElement;
                    list.Add(availableDevice);
                    mLogger.LogInformation($"Addng/Updating {availableDevice.VisaName}.",
                        "IoAgentModuleSdi.FindAndUpdateDevices");
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
        }

        private bool InterfaceIsPresent(IConfigDll sdiConfig, ModelInterface modelInterface)
        {
            if (sdiConfig == null) return false;

            bool found = false;
            var availableInterfaces = sdiConfig.GetAvailableInterfaces();
            foreach (var availableInterface in availableInterfaces)
            {
                if (modelInterface.AgentName == availableInterface.AgentName)
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Used by the InterfaceAgent declaration.
        /// </summary>
        public string AgentName => AgentId;

        /// <summary>
        /// Used by the InterfaceAgent declaration
        /// </summary>
        public string VisaIntfaceType => VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.CustomSdi);

        /// <summary>
        /// Don't auto export this agent
        /// </summary>
        public bool EnableExportDefault => false;

        /// <summary>
        /// Set this agent run first to enable it to create traditional instruments for later IONetwork
        /// scanning.
        /// </summary>
        public int AutoConfigurePriority => -1000;

        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            string recordType = raw.GetString("RecordType");
            string agentName = raw.GetString("AgentName");

            // ask the model to reconstitute an interface and make sure it's for our agents
            // anything unknown is ignored
            bool res = false;
            if (agentName == AgentId && recordType == _handledInterfaceTypeName && _customSdiAgent != null)
            {
                res = true;
            }
            return res;
        }

        public bool CanReconstitute(DeviceDataRecord raw)
        {
            string recordType = raw.GetString("RecordType");
            string agentName = raw.GetString("AgentName");

            // ask the model to reconstitute an device and make sure it's for our agents
            // anything unknown is ignored
            bool res = false;
            if (agentName == AgentId && recordType == _handledDeviceTypeName && _customSdiAgent != null)
            {
                res = true;
            }
            return res;
        }

        /// <summary>
        /// The IOAgent is responsible for restoring its model elements and all their specific
        /// properties The Interface can be unconfigured and therefore not restorable, so null is
        /// allowed as a return value
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null) return null;
            if (!CanReconstitute(raw)) return null;

            var modelInterface = new ModelInterfaceSdi();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterface);

            //custom properties also
            ICustomInterface customIntfc = null;
            modelInterface.Customize(customIntfc, AgentId);

            // This record is a clean reference from the configuration
            modelInterface.Dirty = false;

            return modelInterface;
        }

        /// <summary>
        /// The IOAgent is responsible for restoring its model elements and all their specific
        /// properties
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstitute(raw))
                return null;
            var modelDevice = new ModelDeviceSdi();
            ExtractCommonDevicePropertiesFromNVPairs(raw, modelDevice);
            if (modelDevice.Parent == null && !string.IsNullOrEmpty(modelDevice.ParentId))
            {
                IInstrumentRepository model = mServiceProvider.GetService<IInstrumentRepository>();
                modelDevice.Parent = model.FindById(modelDevice.ParentId);
            }
            try
            {
                ICustomDevice customDev = _customSdiAgent.CreateDevice(raw.Properties);
                modelDevice.Customize(customDev, AgentId);
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
            return modelDevice;
        }

        /// <summary>
        /// Create the outputs that will be saved in configuration files.
        /// </summary>
        /// <param name="intfc"></param>
        /// <returns></returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
                return null;

            InterfaceDataRecord dataRecord = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, dataRecord);
                dataRecord.AddProperty("AgentName", AgentId);
                dataRecord.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            var modelInterface = intfc as ModelInterfaceSdi;
            if (modelInterface != null && modelInterface.CustomInterface != null)
            {
                try
                {
                    foreach (var key in modelInterface.CustomInterface.RawProperties.Keys)
                    {
                        if (!dataRecord.Properties.Keys.Contains(key))
                        {
                            dataRecord.AddProperty(key, modelInterface.CustomInterface.RawProperties[key]);
                        }
                        else
                        {
                            mLogger.LogError($"Custom key '{key}' is a duplicate property name.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger);
                }
            }

            return dataRecord;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
                return null;
            DeviceDataRecord dataRecord = new DeviceDataRecord(device.ParentId);
            if (device is ModelDeviceSdi)
            {
                AddCommonDevicePropertiesAsNVPairs(device, dataRecord);
                dataRecord.AddProperty("AgentName", AgentId);

                var modelDevice = device as ModelDeviceSdi;
                if (modelDevice != null && modelDevice.CustomDevice != null)
                {
                    try
                    {
                        dataRecord.AddProperty("SdiViewName", modelDevice.SdiViewName);
                        foreach (var key in modelDevice.CustomDevice.RawProperties.Keys)
                        {
                            if (!dataRecord.Properties.Keys.Contains(key))
                            {
                                dataRecord.AddProperty(key, modelDevice.CustomDevice.RawProperties[key]);
                            }
                            else
                            {
                                mLogger.LogError($"Custom key '{key}' is a duplicate property name.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger);
                    }
                }
            }

            return dataRecord;
        }

        /// <summary>
        /// Only if we have a config dll, should anything get assigned.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            // This agent can create new interfaces:
            List<ModelInterface> res = new List<ModelInterface>();

            var intfcs = GetUnconfiguredInterfaces(model);
            foreach (var intfc in intfcs)
            {
                // Assign an interface ID reserved by VISA (if the VISA module is present)
                string id =
                    _visaIdManager?.ReserveInterfaceId("Software0");

                if (string.IsNullOrEmpty(id))
                {
                    if (!string.IsNullOrEmpty(id))
                        _visaIdManager.ReleaseInterfaceId(id);
                    mLogger.LogError("Failed to reserve visaInterfaceId","IOAgentModuleSdi.AutoConfig");
                    continue;
                }

                intfc.Dirty = true;
                intfc.VisaInterfaceId = id;
                res.Add(intfc);
            }
            return res;
        }

        /// <summary>
        /// Locate the available interfaces that are not yet configured in the model.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            // This agent can create new interfaces:
            List<ModelInterface> res = new List<ModelInterface>();

            var configDll = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (configDll != null && model != null)
            {
                var hwConfig = configDll as HwConfigSdi;
                hwConfig.InitializeDll();
                var interfaces = model.GetInterfaces();
                foreach (var availableInterface in hwConfig.GetAvailableInterfaces())
                {
                    bool found = false;
                    foreach (var configuredInterface in interfaces)
                    {
                        var mintfc = configuredInterface as ModelInterface;
                        if (mintfc != null && mintfc.AgentName == availableInterface.AgentName)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        res.Add(availableInterface);
                }
                hwConfig.UninitializeDll();
            }
            return res;
        }

        /// <summary>
        /// Verifies an SDI device through the custom agent.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            var res = element.Clone();
            res.Verified = true;
            res.Failed = true; // default to fail

            try
            {
                if (CustomIoAgent == null)
                {
                    res.Failed = true;
                    res.FailedReason = "IO Agent not initialized yet";
                }
                else
                {
                    if (!(res is ModelDeviceSdi))
                    {
                        res.Failed = true;
                        res.FailedReason = $"SDI device '{res.VisaName}' is not an SDI device.";
                    }
                    else
                    {
                        string failedMessage = string.Empty;
                        res.Failed = !CustomIoAgent.VerifyDevice((res as ModelDeviceSdi).CustomDevice,
                            out failedMessage);
                        res.FailedReason = failedMessage;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
                string failedMessage = $"Custom Agent VerifyDevice error:\r\n  {ex.ToString()}";
                res.FailedReason = failedMessage;
            }
            mLogger.LogInformation($"{res} Verified = {res.Verified}, Failed = {res.Failed}");
            return res;
        }

        public void StartBackgroundProcessing(CancellationToken token)
        {
            mLogger.LogInformation("Starting SDI background thread", "IoAgentModuleSdi.StartBackgroundProcessing");
            // Synchronize the config object with the model to avoid waiting for a long cycle for some
            // requests
            Task.Factory.StartNew(() => CustomConfigSynchronizationThreadWorker(token), token);
        }

        private const int _customConfigSyncIntervalMs = 500;
        private void CustomConfigSynchronizationThreadWorker(CancellationToken token)
        {
            IInstrumentRepository model = mServiceProvider.GetService<IInstrumentRepository>();
            IInstrumentDiscoveryEngine discService = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            if (model == null || discService == null || CustomIoAgent == null 
                || CustomIoAgent.ConfigAccessor == null)
            {
                var custom = "null";
                var config = "null";
                if (CustomIoAgent != null)
                {
                    custom = "present";
                    if (CustomIoAgent.ConfigAccessor != null)
                    {
                        config = "present";
                    }
                }

                var tok = "null";

                var val = $"Custom Config synch did not start. CustomIoAgent {custom}, ConfigAccessor {config}, token {tok}";
                mLogger.LogInformation(val);
                return;
            }

            try
            {
                int refreshMs = 10000; // refresh it every 10 seconds - configuration chanegs rarely.
                int idleTime = 0;

                while (!token.IsCancellationRequested)
                {
                    if (!mPausing)
                    {
                        if (_doDiscoveryCalled && idleTime > refreshMs)
                        {
                            idleTime = 0;
                            if (CustomIoAgent.ConfigAccessor.NeedSynchronization)
                            {
                                {
                                    var dummyWorkRequest = new WorkItem(null, WorkItemIntent.Verify, this);
                                    discService.Discover(dummyWorkRequest);

                                    mLogger.LogInformation($"Requesting custom config discovery synchronization for {AgentId}");
                                }
                            }
                        }
                        Thread.Sleep(_customConfigSyncIntervalMs);
                        idleTime += _customConfigSyncIntervalMs;
                    }
                    else
                    {
                        Thread.Sleep(_customConfigSyncIntervalMs);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
        }

        #endregion IoAgentBase Implemented Methods and Properties

        #region IManuallyAdd Implementation

        /// <summary>
        /// Returns a list of all manually addable device types from custom agent for UI dropdown selection
        /// </summary>
        /// <param name="model">Instrument Repository</param>
        /// <returns>List of custom types</returns>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            List<string> deviceTypes = new List<string>();

            try
            {
                if (CustomIoAgent != null)
                {
                    _manuallyAddableViewNames = ((ICustomManuallyAdd)CustomIoAgent).GetManuallyAddableViewNames();
                    foreach (var viewName in _manuallyAddableViewNames)
                    {
                        deviceTypes.Add($"SdiDevice.{viewName}{_manuallyAddableDeviceSuffix}");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
            return deviceTypes;
        }

        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            IMetaDictionary parameters = new MetaDictionary();

            ICustomDevice customDevice = null;
            if (CustomIoAgent != null)
            {
                try
                {
                    if (!deviceName.Contains(_manuallyAddableDeviceSuffix))
                        return parameters;

                    // Get the device name without the " instrument" suffix
                    var newName = deviceName.Substring(0, deviceName.IndexOf(_manuallyAddableDeviceSuffix));

                    // See if we can get a custom device from the custom agent
                    if (_manuallyAddableViewNames.Contains(newName))
                        customDevice = ((ICustomManuallyAdd)CustomIoAgent).GetDefaultDevice(newName);

                    // Search for an SDI interface from any SDI agent for the default Parent interface
                    var interfaces = model.GetInterfaces()
                        .Where((ModelElement i) => { return i is ModelInterfaceSdi; })
                        .Select((ModelElement i) => { return i as ModelInterfaceSdi; }).ToList();
                    ModelInterfaceSdi defaultParentIntfc = null;
                    if (interfaces != null && interfaces.Count > 0)
                    {
                        foreach (ModelInterfaceSdi intfc in interfaces)
                        {
                            if (CustomIoAgent.AgentId.Equals(intfc.AgentName, StringComparison.CurrentCultureIgnoreCase)
                                || intfc.AgentName.Equals("IoAgentSdi", StringComparison.CurrentCultureIgnoreCase))
                            {
                                defaultParentIntfc = intfc;
                                break;
                            }
                        }

                        // return nothing so that it won't be added
                        if (defaultParentIntfc == null)
                            return parameters;
                    }

                    // Make a device with the custom device
                    var modelDevice = new ModelDeviceSdi();
                    modelDevice.Customize(customDevice, AgentId);

                    if (defaultParentIntfc != null)
                    {
                        modelDevice.Parent = defaultParentIntfc;
                        modelDevice.ParentId = defaultParentIntfc.PersistentId;
                    }

                    // prevent it from being 'autoselected' by the TEF
                    modelDevice.StaticallyDefined = true;

                    //use the model to create nvpairs
                    DeviceDataRecord dataRecord = CreateDeviceRepresentation(modelDevice);
                    //convert into parameters for the caller
                    parameters = new MetaDictionary(dataRecord.Properties);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger);
                    return parameters;
                }
            }

            return parameters;
        }

        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement retElem = null;

            //convert parameters to nvpairs for the model
            Dictionary<string, string> asDict = parameters.ToPropertyDictionary();
            string id = asDict["PersistentId"];

            if (name.StartsWith(_manuallyAddableDevicePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                DeviceDataRecord dataRecord = new DeviceDataRecord(id);
                dataRecord.Properties = asDict;
                retElem = ReconstituteDevice(dataRecord);
            }

            if (retElem != null && retElem.Parent == null && retElem.ParentId.Length > 0)
            {
                retElem.Parent = model.FindById(retElem.ParentId);
            }

            return retElem;
        }

        /// <summary>
        /// Returns a list of all manually editable device types from custom agent for UI dropdown selection
        /// </summary>
        /// <param name="model">Instrument Repository</param>
        /// <returns>List of custom types</returns>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            List<string> deviceTypes = new List<string>();

            try
            {
                if (CustomIoAgent != null)
                {
                    var devs = ((ICustomManuallyAdd)CustomIoAgent).GetManuallyEditableDevices();
                    foreach (var dev in devs)
                    {
                        deviceTypes.Add($"{dev.ViewName}{_manuallyEditableDeviceInfix}{dev.DeviceId}");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
            return deviceTypes;
        }

        public IMetaDictionary GetEditableParameters(string deviceName, IInstrumentRepository model)
        {
            IMetaDictionary parameters = new MetaDictionary();
            if (string.IsNullOrEmpty(deviceName))
                return parameters;

            var idToEdit = deviceName.Substring(deviceName.IndexOf(_manuallyEditableDeviceInfix) + _manuallyEditableDeviceInfix.Length);

            var devices = model.GetNonTraditionalDevices()
                .Where((ModelElement e) => { return e is ModelDeviceSdi && e.StaticallyDefined == true; })
                .Select((ModelElement e) => { return e as ModelDeviceSdi; }).ToList();

            ModelDeviceSdi deviceToEdit = null;
            foreach (var device in devices)
            {
                if ((device.CustomDevice != null
                    && device.CustomDevice.DeviceId == idToEdit)
                    && device.AgentName == AgentName)
                {
                    deviceToEdit = device;
                    break;
                }
            }

            if (deviceToEdit != null)
            {
                //Make a NV pair representation of the device
                DeviceDataRecord dataRecord = CreateDeviceRepresentation(deviceToEdit);

                //convert into parameters for the caller
                parameters = new MetaDictionary(dataRecord.Properties);
            }

            return parameters;
        }

        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            ModelElement updatedElem = null;

            try
            {
                //convert parameters to nvpairs for the model
                Dictionary<string, string> asDict = parameters.ToPropertyDictionary();
                string id = asDict["PersistentId"];

                if (editableElement is ModelDevice)
                {
                    DeviceDataRecord dataRecord = new DeviceDataRecord(id);
                    dataRecord.Properties = asDict;
                    updatedElem = ReconstituteDevice(dataRecord);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            return updatedElem;
        }

        /// <summary>
        /// This is the Default method for deleting (because this agent handles removing its items from
        /// the framework's model representation--the Framework also does the removal but we have to
        /// too since the framework has its own representation) Overriding this function would
        /// be if we needed Explicit Deletion of the item which means that the agent is responsible for
        /// removing the element(s) and all related elements from its own framework
        ///
        /// Until the instrument is deleted, it's useless to send SDI messages -- after it's deleted, as
        /// long as the device is present, it will be discovered as a traditional device again.
        ///
        /// To prevent the thing from coming back as an instrument, and instead, requiring 'delete plus
        /// manual configuration' would need it to be deleted, and then, the
        /// accessor device changed back to a traditional device.  Until that's happened, it is
        /// restored/discovered as a nontrad dev.  The user could delete in a script and
        /// reconfigure.
        ///
        /// API Test devices would need a way to turn their devices off and on and deleting things would
        /// need to be done at the end of testing.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<ModelElement> DeleteDevice(string id, IInstrumentRepository model)
        {
            //find the element...
            var element = model.FindById(id);

            //call the default behavior
            return model.DefaultDeleteDevice(id);
        }

        public Keysight.ConnectionExpert.Public.ICustomModelDataRecord[] GetDevices()
        {
            Keysight.ConnectionExpert.Public.ICustomModelDataRecord[] ret = null;
            try
            {
                //get a data record representing each device in the model
                ret = mServiceProvider.GetService<IInstrumentRepository>()
                .GetDevices()
                .Select((i) => GetDataRecord(i))
                .ToArray();
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            return ret;
        }

        public Keysight.ConnectionExpert.Public.ICustomModelDataRecord FindDataRecordById(string id)
        {
            Keysight.ConnectionExpert.Public.ICustomModelDataRecord ret = null;
            try
            {
                IInstrumentRepository model = mServiceProvider.GetService<IInstrumentRepository>();
                ret = GetDataRecord(model.FindById(id));
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
            return ret;
        }

        public Keysight.ConnectionExpert.Public.ICustomModelDataRecord FindDataRecordByVisaName(string visaName)
        {
            Keysight.ConnectionExpert.Public.ICustomModelDataRecord ret = null;
            try
            {
                IInstrumentRepository model = mServiceProvider.GetService<IInstrumentRepository>();
                ret = GetDataRecord(model.FindByVisaName(visaName));
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }
            return ret;
        }

        public Keysight.ConnectionExpert.Public.ICustomDevice FindCustomDeviceByDeviceId(string deviceId)
        {
            IInstrumentRepository model = mServiceProvider.GetService<IInstrumentRepository>();


            // Get the devices for this agent only
            string agName = AgentName;
            var devices = model.GetDevices()
                .Where((ModelElement d) => { return d is ModelDeviceSdi && d.AgentName == agName && (d as ModelDeviceSdi).CustomDevice != null && (d as ModelDeviceSdi).CustomDevice.DeviceId == deviceId; })
                .Select((ModelElement d) => { return d as ModelDeviceSdi; }).ToList();

            if (devices != null && devices.Count > 0)
                return devices.First().CustomDevice;

            return null;
        }

        public string GetVisaAddressByAliasName(string alias)
        {
            return mAliasRepository.GetAddressByAlias(alias);
        }

        private SdiDataRecord GetDataRecord(ModelElement element)
        {
            SdiDataRecord rec = null;

            var iAgent = mServiceProvider.GetService<IInterfaceAgent>(element.AgentName);

            if (iAgent != null)
            {
                if (element is ModelInterface)
                    rec = new SdiDataRecord(iAgent.CreateInterfaceRepresentation(element as ModelInterface));
                else if (element is ModelDevice)
                    rec = new SdiDataRecord(iAgent.CreateDeviceRepresentation(element as ModelDevice));
            }

            return rec;
        }

        public List<string> AdvertiseUserMessage(IInstrumentRepository model)
        {
            List<string> resList = new List<string>();

            //User message for manual config
            if (CustomIoAgent != null)
            {
                resList.Add($"An MMI instrument {CustomIoAgent.AgentId} is available to configure. " +
                    $"Go to 'Manual Configuration', 'Add A Device' and select {CustomIoAgent.AgentId}.");
            }

            return resList;
        }

        /// <summary>
        /// Notification that a device has been deleted Clean up sdi config file entries here
        /// </summary>
        /// <param name="element"></param>
        public void ElementDeleted(ModelElement element)
        {
            ModelDeviceSdi deletedDev = element as ModelDeviceSdi;
            if (deletedDev != null)
            {
                try
                {
                    _customSdiAgent.ConfigAccessor.DeleteDevice(deletedDev.CustomDevice);
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger);
                }
            }
        }

        /// <summary>
        /// Notify agent that a device has been added to the model
        /// </summary>
        /// <param name="element"></param>
        public void ElementAdded(ModelElement element)
        {
            ElementUpdated(element);
        }

        /// <summary>
        /// Notify agent that a device has been changed in the model
        /// </summary>
        /// <param name="element"></param>
        public void ElementUpdated(ModelElement element)
        {
            // We shouldn't get here if the state isn't valid, so check and return
            // if state is invalid
            if (CustomIoAgent == null || CustomIoAgent.ConfigAccessor == null)
                return;

            // Make sure the device is a valid SDI device and cast to ModelDeviceSdi
            ModelDeviceSdi device = element as ModelDeviceSdi;
            if (device == null)
                return;

            try
            {
                CustomIoAgent.ConfigAccessor.AddOrUpdateDevice(device.CustomDevice);
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);

                var message = $"Custom agent {device.AgentName} for {device.SdiViewName} threw {ex.GetType().Name}, error {ex.Message}";
                device.Failed = true;
                device.FailedReason = message;
            }
        }

        public void Pause()
        {
            if (!mPausing)
            {
                mPausing = true;
            }
        }
        public void Resume()
        {
            if (mPausing)
            {
                mPausing = false;
            }
        }
        #endregion IManuallyAdd Implementation

        #endregion Public Properties and Methods

        #region --- SDI Data Records -------------------------------------------

        /// <summary>
        /// Specialization of the DataRecord that will allow additional, custom values
        /// </summary>
        public class SdiDataRecord : Keysight.ConnectionExpert.Public.ICustomModelDataRecord
        {
            #region Constructor/Destructor

            internal SdiDataRecord(ConfigDataRecord dataRecord)
            {
                mCompleteDataRecord = dataRecord;
                mNVPropNames.AddRange(Enum.GetNames(typeof(ElementProps)));
                mNVPropNames.AddRange(Enum.GetNames(typeof(DeviceProps)));
                var sdiPropNames = mCompleteDataRecord.GetAllPropertyNames()
                    .Where((string n) => { return n.StartsWith(_sdiPropertyNamePrefix, StringComparison.CurrentCultureIgnoreCase); })
                    .ToArray();
                mNVPropNames.AddRange(sdiPropNames);
            }
            #endregion Constructor/Destructor

            #region Private Properties and Methods

            enum ElementProps
            {
                PersistentId, AgentName, VisaName, Failed, FailedReason, IsPxi
            }
            enum DeviceProps
            {
                Manufacturer, ModelNumber, SerialNumber, FirmwareRevision, InstrumentKey, Description,
                FavoriteConnection, ChassisNumber, SlotNumber, Bus, Device, Function,
                HostName, IpAddressString
            }

            // The complete data record as stored in the model
            private ConfigDataRecord mCompleteDataRecord = null;

            private const string _sdiPropertyNamePrefix = "SDI";
            private List<string> mNVPropNames = new List<string>();

            #endregion Private Properties and Methods

            #region ICustomModelDataRecord IMPLEMENTATION

            /// <summary>
            /// The complete data record as stored in the model
            /// </summary>
            internal ConfigDataRecord DataRecord
            {
                get { return mCompleteDataRecord; }
            }

            public string Key
            {
                get { return mCompleteDataRecord.Key; }
            }

            public string AgentName
            {
                get { return mCompleteDataRecord.AgentName; }
            }

            //core Device Properties
            public string Manufacturer
            {
                get { return mCompleteDataRecord.Properties["Manufacturer"]; }
            }

            public string ModelNumber
            {
                get { return mCompleteDataRecord.Properties["ModelNumber"]; }
            }

            public string SerialNumber
            {
                get { return mCompleteDataRecord.Properties["SerialNumber"]; }
            }

            public string GetString(string name)
            {
                if (Contains(name))
                    return mCompleteDataRecord.Properties[name];
                return string.Empty;
            }

            public int GetInt(string name)
            {
                int val = int.MinValue;
                int i;
                if (Contains(name) && int.TryParse(mCompleteDataRecord.Properties[name], out i))
                    val = i;
                return val;
            }

            public double GetDouble(string name)
            {
                double val = double.NaN;
                double d;
                if (Contains(name) && double.TryParse(mCompleteDataRecord.Properties[name], out d))
                    val = d;
                return val;
            }

            public bool GetBool(string name)
            {
                bool val = false;
                bool b;
                if (Contains(name) && bool.TryParse(mCompleteDataRecord.Properties[name], out b))
                    val = b;
                return val;
            }

            /// <summary>
            /// Is this property name advertised by the record and present in it?
            /// </summary>
            /// <param name="name"></param>
            /// <returns></returns>
            public bool Contains(string name)
            {
                bool res = false;
                if (string.IsNullOrEmpty(name))
                    return false;
                //an instrument advertises only its device property names
                if (IsInstrument())
                {
                    res = mNVPropNames.Contains(name);
                }

                //the property must also be present in the record
                if (!mCompleteDataRecord.GetAllPropertyNames().Contains(name))
                    res = false;
                return res;
            }

            public string[] GetNames()
            {
                //return the propertyNames
                //if we're an instrument, we only want to advertise device props
                if (IsInstrument())
                    return mNVPropNames.ToArray();
                return new string[] {};
            }

            private bool IsInstrument()
            {
                return "Instrument".Equals(mCompleteDataRecord.GetString("ElementType"),
                    StringComparison.InvariantCulture);
            }

            #endregion ICustomModelDataRecord IMPLEMENTATION
        }

        #endregion --- SDI Data Records -------------------------------------------
    }
}
