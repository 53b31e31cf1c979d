/*
 * Plugs PXI hardware into the host's instrument model: it registers itself under one agent id, and
 * the host then calls it for each discovery, persistence and auto-configuration step. Before each
 * discovery except the first in the process, it asks for the PXI resource manager to be restarted.
 * Discovery resolves a hardware configuration service (_hw) once, on first successful use, and
 * shares it with auto-configuration. It compares the interfaces and devices that service reports
 * against the model's children and returns clones, marking missing or disconnected items as
 * failed. Devices in the fresh hardware list are first normalised in place by the helpers, which
 * pick one visible primary instrument per occupied slot group and record shared endpoints.
 * Interfaces and devices are written to and read from name/value data records using matching key
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

using Connectivity.Common;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Components.PXI.Chassis;

namespace ConnectionExpert.Server.Components.PXI.IoAgent
{
    /// <summary>
    /// This class represents an I/O Agent Module for the PXI Agent.
    /// </summary>
    public class IoAgentModulePxi : IoAgentBase,
        IIoAgent,
        IPreRefresh,
        IDiscoveryStrategy,
        IVerifyStrategy,
        IInterfaceAgent,
        IManuallyAdd,
        IUpdatePost
    {
        /// <summary>
        /// Throws ArgumentNullException, naming the parameter, if any dependency is null. The
        /// logger factory is kept as well as the logger because DoPreRefresh passes the factory on
        /// to the restart request.
        /// </summary>
        public IoAgentModulePxi(IServiceCollection services,
            IServiceProvider serviceProvider,
            ILoggerFactory loggerFactory)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mServiceProvider = serviceProvider;
            mServices = services;
            mLoggerFactory = loggerFactory;
            mLogger = loggerFactory.CreateLogger<IoAgentModulePxi>();

            // Defaults to asynchronous I/O with a 10000 ms timeout; both are public settable
            // properties.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Single source of the agent id: AgentId and AgentName both return it, Initialize
        /// registers every service under it, and it is written as "AgentName" into each record.
        /// Being static, it can be read without an instance.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentPxi";
        }

        /// <summary>
        /// Driver name stamped onto every reconstituted interface; CanReconstitute accepts either
        /// this value or "agpxi" in a stored record.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "iopxi";
        }

        /// <summary>
        /// Exposed through VisaIntfaceType and written into interface records as "VisaIntfType".
        /// </summary>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Pxi);
        }

        /// <summary>
        /// Backs EnableExportDefault, so interfaces from this agent are not enabled for export when
        /// first discovered.
        /// </summary>
        public static bool GetEnableExportDefault()
        {
            return false;
        }

        /// <summary>
        /// Backs AutoConfigurePriority.
        /// </summary>
        public static int GetAutoConfigPriority()
        {
            return 700;
        }

        public Boolean SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        public override String AgentId
        {
            get { return GetAgentId(); }
        }
        public override DiscoveryStage Stage
        {
            // Places this agent in the local discovery stage.
            get { return KnownDiscoveryStages.DiscoveryLocal; }
        }

        /// <summary>
        /// Initialize the module (install its services into the collection).
        /// </summary>
        public override void Initialize()
        {
            // IConfigDll is registered under AgentId, and DoDiscovery and
            // GetUnconfiguredInterfaces later resolve it by AgentName, which returns the same
            // string; that lookup depends on this registration. IUpdatePost is not registered
            // here, although the class implements it.
            mServices.TryAddEnumerable<IConfigDll, HwConfigPxi>(AgentId);
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);             
            mServices.TryRegisterInstance<IPreRefresh>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            // The background process is keyed by AgentName, which equals AgentId.
            mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, BackgroundProcessPxi>(AgentName);
        }

        #region IPreRefresh Members
        /// <summary>
        /// This method will be called before a discovery is performed.
        /// </summary>
        /// <param name="model">The current InstrumentRepository model.</param>
        public void DoPreRefresh(IInstrumentRepository model)
        {
            // startup is static, so only the first pre-refresh in the process, across all
            // instances, skips the restart; every later call requests it.
            if (startup == true)
            {
                // Based on an ICS decision we want to skip the RM refresh request on first startup as discovery
                // will be automatically triggered after ExportAutoConfig is run anyway.
                mLogger.LogInformation("Skipping PXI RM Restart on first start");                
                startup = false;
                return;
            }

            try
            {
                // Any exception from the restart request is logged with its message only and is
                // not rethrown, so the discovery that follows still runs.
                RestartKeysightPxiResourceManager demand = new RestartKeysightPxiResourceManager(mLoggerFactory);
                demand.RequestEnumeration();
            }
            catch (Exception e)
            {
                String message = String.Format("Unhandled Exception caught after requesting Keysight PXIRM restart.\n{0}",e.Message);
                mLogger.LogError(message);
            }
            return;
        }
        #endregion

        #region IDiscoveryStrategy Members
        /// <summary>
        /// This method will be called to perform discovery. It enumerates PXI Resource Manager to identify the presence
        /// of PXI systems. It also updates the model with the discovered information.
        /// </summary>
        /// <param name="model">The current model.</param>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            // Returns a flat list of interface clones, fresh devices and failed clones of missing
            // devices, built by InterfaceDoDiscovery for either one interface or every PXI
            // interface in the model. If the configuration service can't be resolved, the list is
            // empty.
            mLogger.LogInformation("IoAgentModulePxi: DoDiscovery(...) called.");
            List<ModelElement> modelList = new List<ModelElement>();
            
            // A root that is null or not a PXI interface leads to discovery across all of the
            // model's PXI interfaces.
            ModelInterfacePxi selectedInterface = discoveryRoot as ModelInterfacePxi;

            // _hw is resolved and InitializeDll is called only once, on the first successful
            // resolution here or in GetUnconfiguredInterfaces. If resolution fails, _hw stays null
            // and the next call tries again.
            if (_hw == null)
            {
                _hw = mServiceProvider.GetService<IConfigDll>(AgentName);
                if (_hw != null)
                {
                    _hw.InitializeDll();
                }
                else
                {
                    if (mLogger != null)
                    { mLogger.LogError("Failed to resolve IConfigDll for PXI agent", "ModelInterfacePxi.DoDiscovery()"); }

                    return modelList;
                }
            }

            IEnumerable<ModelElement> interfaces = model.GetInterfacesOfVisaType(VisaInterfaceType.Pxi);

            if (selectedInterface == null)
            {
                foreach (ModelElement modelInterface in interfaces)
                {
                    // Every interface appends to the same modelList, so later VerifyByChassis
                    // passes also see entries from earlier interfaces.
                    InterfaceDoDiscovery(_hw, modelInterface, model, modelList);
                }
            }
            else
            {
                // The user has asked to enumerate underlying devices on a particular interface.
                InterfaceDoDiscovery(_hw, selectedInterface, model, modelList);
            }

            mLogger.LogInformation("IoAgentModulePxi: DoDiscovery(...) finished.");
            return modelList;
        }

        /// <summary>
        /// Interface specific discovery which is called by the general DoDiscovery() for interface(s) to be discovered.
        /// </summary>
        /// <param name="modelInterface"></param>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
        {                        
            // Elements that are not PXI interfaces add nothing to the list.
            ModelInterfacePxi pxiInterface = modelInterface as ModelInterfacePxi;

            if (pxiInterface != null)
            {
                // The interface is cloned so that setting Failed never touches the model's own
                // element. The original is still passed to FindAndUpdateDevices because it is the
                // key for the model's children.
                ModelInterfacePxi pxiInterfaceClone = (ModelInterfacePxi)pxiInterface.Clone();               
                // Devices are enumerated in both branches. An absent interface therefore still
                // returns its fresh devices plus failed clones of the model children the hardware
                // no longer reports.
                if (InterfaceIsPresent(hw, pxiInterfaceClone))
                {
                    mLogger.LogInformation(String.Format("finding devices on {0} interface ({1}).", modelInterface, pxiInterface.VisaName));
                    list.Add(pxiInterfaceClone);
                    FindAndUpdateDevices(hw, list, pxiInterface, model);
                }
                else
                {
                    mLogger.LogInformation(string.Format("{0} interface is not present. Mark this interface as failed.", modelInterface));
                    pxiInterfaceClone.Failed = true;
                    list.Add(pxiInterfaceClone);
                    FindAndUpdateDevices(hw, list, pxiInterface, model);
                }

                // After Discovery now its possble to verify the Chassis connections
                // if a chassis is not connected mark all its child devices as failed 
                VerifyByChassis(list);
            }
        }

        /// <summary>
        /// Marks statically defined chassis with Connected == 0 as failed, and then every PXI
        /// device with the same ChassisNumber. For example, a static chassis 2 with Connected 0
        /// fails itself and all devices on chassis 2. Matching is by chassis number only, not by
        /// interface. disconnectedChassis is a deferred query that is re-evaluated inside Any for
        /// each device; setting Failed does not change its filter, so the result stays the same.
        /// </summary>
        private void VerifyByChassis(List<ModelElement> list)
        {
            var disconnectedChassis = list
                .Where(d => d is ModelChassis)
                .Select(d => d as ModelChassis)
                .Where(c => c.Connected == 0 && c.StaticallyDefined == true);

            disconnectedChassis.ForEach(c => { c.Failed = true; });


            list.Where(d => d is ModelDevicePxi)
                .Select(d => d as ModelDevicePxi)
                .ForEach(d =>
                {
                    if (disconnectedChassis.Any(c => c.ChassisNumber == d.ChassisNumber))
                    {
                        d.Failed = true;
                    }
                });
        }

        /// <summary>
        /// Compares the hardware's device list for one interface with the model's children. It
        /// appends the fresh devices, then failed clones of model children that have no equivalent.
        /// For example, model children A and B and hardware devices B and C give B, C and then a
        /// failed clone of A.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
        {
            if (interfaceElement == null)
                return;
            ModelInterfacePxi pxiInterface = interfaceElement as ModelInterfacePxi;
            // Copied into a list of its own; VerifyMultixModulars then edits Visible, Endpoints
            // and IsMultiEndpoints on these device objects before they are appended.
            List<ModelDevice> devicesPresent = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            VerifyMultixModulars(devicesPresent);
            if (pxiInterface != null && mLogger != null)
            {
                mLogger.LogInformation(String.Format("device count={0} on interface {1} found in new discovery.",
                    devicesPresent.Count, pxiInterface.VisaName));
            }

            IEnumerable<ModelElement> devicesPresentInModel = model.GetChildren(interfaceElement);
            List<ModelElement> devicesToRemoveFromModel = new List<ModelElement>();

            foreach (ModelDevice device in devicesPresent)
            {
                // Each fresh device gets its statically-defined flag from the service provider,
                // and chassis also get their extra chassis info filled in.
                device.StaticallyDefined = mServiceProvider.IsStaticallyDefined(device);

                if (device is ModelChassis)
                {
                    ModelChassis chassis = device as ModelChassis;
                    mServiceProvider.UpdateChassisInfo(chassis);
                }
            }

            foreach (ModelElement device in devicesPresentInModel)
            {
                Boolean foundMatch = false;

                foreach (ModelDevice deviceNew in devicesPresent)
                {
                    // IsEquivalent decides identity, so a model child counts as present if any
                    // fresh device is equivalent to it.
                    if (device.IsEquivalent(deviceNew))
                    {
                        foundMatch = true;
                        break;
                    }
                }
                if (foundMatch == false)
                {
                    // The clone leaves the model element unchanged. Because StaticallyDefined is
                    // cleared, a removed chassis never qualifies as a disconnected static chassis
                    // in VerifyByChassis and so does not fail devices through that path.
                    ModelElement deviceFailed = device.Clone();
                    deviceFailed.Failed = true;
                    devicesToRemoveFromModel.Add(deviceFailed);
                    deviceFailed.StaticallyDefined = false;

                    if (pxiInterface != null && mLogger != null)
                    {
                        if (deviceFailed is ModelChassis)
                        {
                            ModelChassis chassis = deviceFailed as ModelChassis;
                            if (chassis != null)
                            {
                                mLogger.LogInformation(String.Format("chassis number {0} to be removed from model.", chassis.ChassisNumber));
                            }
                        }
                        else if (deviceFailed is ModelDevicePxi)
                        {
                            ModelDevicePxi pxi = deviceFailed as ModelDevicePxi;
                            if (pxi != null)
                            {
                                mLogger.LogInformation(String.Format("device (bus={0}, device={1}, function={2}) to be removed from model.",
                                    pxi.Bus, pxi.Device, pxi.Function));
                            }
                        }
                    }
                }
            }

            if (pxiInterface != null && mLogger != null)
            {
                mLogger.LogInformation(String.Format("device count to be removed from model={0} on interface {1}",
                    devicesToRemoveFromModel.Count, pxiInterface.VisaName));
            }

            // Order in the result: fresh devices first, then the failed clones of removed ones.
            list.AddRange(devicesPresent);
            list.AddRange(devicesToRemoveFromModel);
        }

        /// <summary>
        /// A PXI interface counts as present when any interface reported by the hardware has the
        /// same InterfaceNumber; null entries are skipped. A non-PXI argument returns false without
        /// logging.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool found = false;
            ModelInterfacePxi pxiInterface = modelInterface as ModelInterfacePxi;
            if (pxiInterface != null)
            {
                foreach (ModelInterfacePxi discoveredPxiInterface in hw.GetAvailableInterfaces())
                {
                    if (discoveredPxiInterface != null)
                    {
                        if (pxiInterface.InterfaceNumber == discoveredPxiInterface.InterfaceNumber)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                String isPresent = "is present";
                if (!found)
                {
                    isPresent = "not present";
                }
                mLogger.LogInformation(String.Format("{0} - {1}.", pxiInterface, isPresent));
            }

            return found;
        }

        #endregion

        #region IInterfaceAgent Members

        /// <summary>
        /// Same value as AgentId; services are resolved by this name.
        /// </summary>
        public String AgentName
        {
            get { return GetAgentId(); }
        }

        /// <summary>
        /// This method returns the type of VISA interface.
        /// </summary>
        public String VisaIntfaceType
        {
            get { return GetVisaIntfTypeString(); }
        }

        /// <summary>
        /// This method indicates whether interfaces controlled by this agent should be enabled for export by
        /// default (ie when first discovered)
        /// </summary>
        public Boolean EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        /// <summary>
        /// This method is called to determine if this agent can reconstitute the raw data passed in.
        /// </summary>
        /// <param name="raw">Raw data currently recorded in the config file.</param>
        /// <returns>
        /// <c>true</c> if this Agent thinks it can reconstitute the <c>ModelInterface</c> defined in the raw data; otherwise <c>false</c>.
        /// </returns>
        public Boolean CanReconstitute(InterfaceDataRecord raw)
        {            
            // A record with an empty AgentName is treated as belonging to this agent. Otherwise
            // AgentName must equal AgentId, and Interface must be "iopxi" or "agpxi". For example,
            // empty AgentName with "agpxi" gives true, while AgentId with any other interface
            // string gives false.
            String interfaceString = raw.GetString("Interface");
            String agentName = raw.GetString("AgentName");

            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            Boolean canReconstitute = false;
            if (agentName == AgentId)
            {
                if (interfaceString == GetTulipDriverName() || interfaceString == "agpxi")
                {
                    canReconstitute = true; 
                }
            }
            return canReconstitute;
        }

        /// <summary>
        /// Unlike the interface overload there is no empty-name fallback: AgentName must equal
        /// AgentId and RecordType must equal the type name of ModelDevicePxi. ReconstituteDevice
        /// checks this first, so even a chassis record must carry that RecordType to be rebuilt.
        /// </summary>
        public Boolean CanReconstitute(DeviceDataRecord raw)
        {
            Boolean ret = false;
            if (raw != null)
            {
                String recordType = raw.GetString("RecordType");

                if (raw.GetString("AgentName") == AgentId && recordType == _handledDeviceTypeName)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null for a null or unrecognised record. The driver name is set to "iopxi" even
        /// when the record said "agpxi", and Dirty is cleared so that a freshly loaded interface
        /// does not count as changed.
        /// </summary>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (CanReconstitute(raw) == false)
            {
                return null;
            }
            ModelInterfacePxi modelInterfacePxi = new ModelInterfacePxi();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterfacePxi);
            modelInterfacePxi.TulipDriverName = GetTulipDriverName();
            modelInterfacePxi.Dirty = false;
            return modelInterfacePxi;
        }

        /// <summary>
        /// raw.Type "VisaIntf" selects a chassis, matching what CreateDeviceRepresentation writes
        /// for chassis; any other type becomes a PXI device. Key names must stay in step with that
        /// method, or values are lost on a round trip.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }
            if (CanReconstitute(raw) == false)
            {
                return null;
            }
            if (raw.Type == "VisaIntf")
            {
                ModelChassis modelChassis = new ModelChassis();
                ExtractCommonDevicePropertiesFromNVPairs(raw, modelChassis);

                // Chassis integers are read without a fallback value.
                modelChassis.NumberOfSlots = raw.GetInt("SlotCount");
                modelChassis.ChassisNumber = raw.GetInt("ChassisNumber");
                modelChassis.SfpPath = raw.GetString("ChassisSfpPath");
                modelChassis.ChassisType = raw.GetInt("ChassisType");
                modelChassis.ParentNum = raw.GetInt("ChassisParent");
                modelChassis.SlotList = raw.GetString("SlotList");
                modelChassis.TriggerBusList = raw.GetString("TriggerBusList");
                modelChassis.TriggerSlotList = raw.GetString("TriggerSlotList");
                modelChassis.RawControllerAddress = raw.GetString("AddressInfo");
                modelChassis.MACAddress = raw.GetString("MacAddress");
                modelChassis.IsKeysightChassis = raw.GetInt("IsAgilentChassis");
                modelChassis.PciBusSegmentList = raw.GetString("PciBusSegmentList");
                modelChassis.PciBusNumberList = raw.GetString("PciBusNumberList");
                modelChassis.Deletable = raw.GetInt("Deletable");
                modelChassis.InterfaceNumber = raw.GetInt("InterfaceNumber");
                return modelChassis;
            }
            else
            {
                ModelDevicePxi modelDevicePxi = new ModelDevicePxi();
                ExtractCommonDevicePropertiesFromNVPairs(raw, modelDevicePxi);
                // Device fields pass -1 as the fallback when a key is missing, except
                // InterfaceNumber, which has none.
                modelDevicePxi.Bus = raw.GetInt("BusNumber", -1);
                modelDevicePxi.Device = raw.GetInt("DeviceNumber", -1);
                modelDevicePxi.Function = raw.GetInt("FunctionNumber", -1);
                modelDevicePxi.ChassisNumber = raw.GetInt("ChassisNumber", -1);
                modelDevicePxi.SlotNumber = raw.GetInt("Slot", -1);
                modelDevicePxi.InterfaceNumber = raw.GetInt("InterfaceNumber");
                modelDevicePxi.AddressFormat = raw.GetInt("AddressFormat", -1);
                return modelDevicePxi;
            }
        }

        /// <summary>
        /// Returns null for null input. The record is keyed by PersistentId and holds the common
        /// properties plus AgentName and VisaIntfType. PXI interfaces also get their number and
        /// SupportsBackplane "True", and SupportsMemacc is "True" only for interface number 0; for
        /// example, interface 1 gets "False".
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }
            InterfaceDataRecord raw = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);

                raw.AddProperty("AgentName", AgentId);
                raw.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            ModelInterfacePxi pxiinterface = intfc as ModelInterfacePxi;
            if (pxiinterface != null)
            {
                raw.AddProperty("PxiInterfaceNumber", pxiinterface.InterfaceNumber.ToString());
                raw.AddProperty("SupportsBackplane", true.ToString());

                if (pxiinterface.InterfaceNumber == 0)
                {
                    raw.AddProperty("SupportsMemacc", true.ToString()); 
                }
                else
                {
                    raw.AddProperty("SupportsMemacc", false.ToString()); 
                }
            }

            return raw;
        }

        /// <summary>
        /// The record is keyed by the device's ParentId. A chassis is chosen by ElementType
        /// "Chassis" and gets Type "VisaIntf", which ReconstituteDevice relies on. Other PXI
        /// devices get their bus and slot fields. Any other element, or a "Chassis" that fails the
        /// cast, gets only the common properties and AgentName.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            DeviceDataRecord raw = new DeviceDataRecord(device.ParentId);

            AddCommonDevicePropertiesAsNVPairs(device, raw);

            raw.AddProperty("AgentName", AgentId);

            if (device.ElementType == "Chassis")
            {
                ModelChassis chassis = device as ModelChassis;
                if (chassis != null)
                {
                    raw.Type = "VisaIntf";
                    raw.AddProperty("SlotCount", chassis.NumberOfSlots.ToString());
                    raw.AddProperty("ChassisNumber", chassis.ChassisNumber.ToString());
                    raw.AddProperty("ChassisSfpPath", chassis.SfpPath);
                    raw.AddProperty("ChassisTechnology", chassis.ChassisTechnology);
                    raw.AddProperty("ChassisType", chassis.ChassisType.ToString());
                    raw.AddProperty("ChassisParent", chassis.ParentNum.ToString());
                    raw.AddProperty("SlotList", chassis.SlotList);
                    raw.AddProperty("TriggerBusList", chassis.TriggerBusList);
                    raw.AddProperty("TriggerSlotList", chassis.TriggerSlotList);
                    raw.AddProperty("AddressInfo", chassis.RawControllerAddress);
                    raw.AddProperty("MacAddress", chassis.MACAddress);
                    raw.AddProperty("IsAgilentChassis", chassis.IsKeysightChassis.ToString());
                    raw.AddProperty("PciBusSegmentList", chassis.PciBusSegmentList);
                    raw.AddProperty("PciBusNumberList", chassis.PciBusNumberList);
                    raw.AddProperty("Deletable", chassis.Deletable.ToString());
                    raw.AddProperty("InterfaceNumber", chassis.InterfaceNumber.ToString());
                }
            }
            else
            {
                ModelDevicePxi pxiDevice = device as ModelDevicePxi;
                if (pxiDevice != null)
                {
                    raw.AddProperty("BusNumber", pxiDevice.Bus.ToString());
                    raw.AddProperty("DeviceNumber", pxiDevice.Device.ToString());
                    raw.AddProperty("FunctionNumber", pxiDevice.Function.ToString());
                    raw.AddProperty("ChassisNumber", pxiDevice.ChassisNumber.ToString());
                    raw.AddProperty("Slot", pxiDevice.SlotNumber.ToString());
                    raw.AddProperty("AddressFormat", pxiDevice.AddressFormat.ToString());
                    raw.AddProperty("InterfaceNumber", pxiDevice.InterfaceNumber.ToString());
                }
            }
            return raw;
        }

        /// <summary>
        /// Prepares each interface found by the hardware but not in the model: marks it Dirty,
        /// gives it a logical unit of 70 plus its position, and for PXI interfaces sets VISA id
        /// "PXI"+n and SICL id "pxi"+n. For example, unconfigured interfaces 0 and 1 become LU "70"
        /// with PXI0/pxi0 and LU "71" with PXI1/pxi1.
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            List<ModelInterface> list = new List<ModelInterface>();

            IEnumerable<ModelInterface> unchangedInterfaces = GetUnconfiguredInterfaces(model);
            int count = 0;
            foreach (ModelInterface intf in unchangedInterfaces)
            {
                ModelInterfacePxi pxiinterface = intf as ModelInterfacePxi;
                // The counter advances for every interface, PXI or not, before the type check, and
                // the code sets no upper bound on it.
                int luval = 70 + count++;            // make LU 70 - 75
                intf.Dirty = true;
                intf.LogicalUnit = luval.ToString();
                if (pxiinterface != null)
                {
                    intf.VisaInterfaceId = "PXI"+pxiinterface.InterfaceNumber.ToString();
                    intf.SiclInterfaceId = "pxi" + pxiinterface.InterfaceNumber.ToString();
                    mLogger.LogInformation(String.Format("adding {0} (visa_name={1}, lu={2})",
                        pxiinterface, pxiinterface.VisaName, pxiinterface.LogicalUnit));
                }
                list.Add(intf);
            }

            mLogger.LogInformation(String.Format("returned count = {0}", list.Count));
            if (list.Count > 0)
            {
                foreach (ModelInterface interfc in list)
                {
                    mLogger.LogInformation(String.Format("interface {0}", interfc));
                }
            }

            return list.ToArray();
        }


        /// <summary>
        /// This method is used to obtain a list of interfaces discovered by the hardware vendor's software that are currently
        /// NOT in the system model.
        /// </summary>
        /// <param name="model"></param>
        /// <returns>
        /// A list of <c>ModelInterface</c> objects which this agent believes are unconfigured.
        /// </returns>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            List<ModelInterface> unconfigured = new List<ModelInterface>();

            if (_hw == null)
            {
                _hw = mServiceProvider.GetService<IConfigDll>(AgentName);
                if (_hw != null)
                {
                    _hw.InitializeDll();
                }
                else
                {
                    if (mLogger != null)
                    { mLogger.LogInformation("Failed to resolve IConfigDll for PXI agent", "IoAgentModulePxi.GetUnconfiguredInterfaces()"); }

                    return unconfigured.ToArray();
                }
            }

            if (model != null)
            {
                IEnumerable<ModelElement> intfList = model.GetInterfaces();

                // The returned interfaces are the objects the hardware service produced, and
                // AutoConfigure edits them in place.
                foreach (ModelInterface discovered in _hw.GetAvailableInterfaces())
                {
                    ModelInterfacePxi pxiinterface = discovered as ModelInterfacePxi;
                    if (discovered != null)
                    {
                        mLogger.LogInformation(String.Format("{0}", pxiinterface.VisaName));
                        Boolean found = false;
                        foreach (ModelElement element in intfList)
                        {
                            ModelInterfacePxi configuredPxiInterface = element as ModelInterfacePxi;
                            if (configuredPxiInterface != null)
                            {
                                mLogger.LogInformation(String.Format("configured visa_name={0}", configuredPxiInterface.VisaName));
                                if (element.IsEquivalent(pxiinterface))
                                {
                                    mLogger.LogInformation(String.Format("already in model visa_name={0}", pxiinterface.VisaName));
                                    found = true;
                                    break;
                                }
                                else
                                {
                                    mLogger.LogInformation(String.Format("adding visa_name={0}", pxiinterface.VisaName));
                                }
                            }
                        }

                        if (found == false)
                        {
                            if (mLogger != null)
                            {
                                mLogger.LogInformation(String.Format("adding visa_name={0}", discovered.VisaName));
                            }
                            unconfigured.Add(discovered);
                        }
                    }
                }
            }
            return unconfigured.ToArray();
        }

        #endregion

        #region IVerifyStrategy
        /// <summary>
        /// Returns a clone whose Verified is the inverse of the element's Failed flag; the model is
        /// not consulted and the original element is left unchanged.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            ModelElement verifyResult = element.Clone();

            if (element.Failed == true)
            {
                verifyResult.Verified = false;
                verifyResult.Failed = true;
            }
            else
            {
                verifyResult.Verified = true;
                verifyResult.Failed = false;
            }

            return verifyResult;
        }
        #endregion

        #region IManualAdd members

        /// <summary>
        /// Return the list of devices that can be manually added to an instrument system.
        /// </summary>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            // Manual adding is not offered: no device names, an empty parameter set, and
            // ConstructElement returns null.
            return new List<String>();
        }

        /// <summary>
        /// Return a metadictionary containing Name: Type pairs that describes how to add
        /// the named device.
        /// </summary>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            return new MetaDictionary();
        }

        /// <summary>
        /// Construct the emulated device and add it to the model.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            return null;
        }
        #endregion

        #region IEdit members

        /// <summary>
        /// Return the list of devices that can be edited
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            // No devices are editable, so this list is always empty and the parameter set below is
            // empty too.
            return new List<String>();
        }

        /// <summary>
        /// Return a metadictionary containing Name: Type pairs that describes how to edit
        /// the named device.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editableElement, IInstrumentRepository model)
        {
            return new MetaDictionary();
        }
        #endregion

        #region IDeleteCustomChildren Members

        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            // Deletion of custom children removes nothing and returns an empty list.
            return new List<ModelElement>();
        }

        #endregion

        /// <summary>
        /// Collects the ChassisNumber of every chassis in the model in model order, keeping
        /// duplicates.
        /// </summary>
        private List<int> GetUsedChassisNumbers(IInstrumentRepository model)
        {
            List<int> numbers = new List<int>();
            IEnumerable<ModelChassis> chassisList = model.GetChassis().OfType<ModelChassis>();

            foreach (ModelChassis chassis in chassisList)
            {
                if (chassis != null)
                {
                    numbers.Add(chassis.ChassisNumber);
                }
            }
            return numbers;
        }
        #region IUpdatePost
        /// <summary>
        /// An explicit interface implementation, so it is reachable only through an IUpdatePost
        /// reference. It publishes "AcePxiDiscoveryPerformed" with an empty dictionary and needs an
        /// INotificationPublisher to be resolvable.
        /// </summary>
        void IUpdatePost.Post()
        {
            mLogger.LogDebug("Trigger PXI Discovery finished publication.");
            mServiceProvider.GetService<INotificationPublisher>().Publish("AcePxiDiscoveryPerformed", new MetaDictionary());
        }
        #endregion

        #region helpers

        /// <summary>
        /// Groups the fresh PXI devices by InstrumentKey, then fixes primary visibility per
        /// occupied slot set, then endpoints per slot. Both steps edit the device objects in place,
        /// so their changes reach the list FindAndUpdateDevices returns.
        /// </summary>
        private static void VerifyMultixModulars(List<ModelDevice> devicesPresent)
        {
            IEnumerable<IGrouping<String, ModelDevicePxi>> pxiInstruments = GetPxiInstruments(devicesPresent);

            VerifyPrimarySlot(pxiInstruments);
            VerifyPrimaryEndpoint(pxiInstruments);
        }

        /// <summary>
        /// Takes instruments whose first function occupies several slots and groups them by
        /// "chassis_occupiedSlotList". In each group, instruments with any visible function are
        /// candidates; if there are zero or several, all are hidden, and then the first candidate's
        /// functions are all set visible. For example, visible instruments A and B sharing chassis
        /// 1 and slots "3,4" end with A visible and B hidden. With no candidate, nothing is made
        /// visible.
        /// </summary>
        private static void VerifyPrimarySlot(IEnumerable<IGrouping<String, ModelDevicePxi>> pxiInstruments)
        {
            IEnumerable<IGrouping<String, IGrouping<String, ModelDevicePxi>>> instrumentGroup = pxiInstruments
                .Where(x => { ModelDevicePxi firstDevice = x.FirstOrDefault(); if (firstDevice == null) return false; return firstDevice.IsMultiSlotsOccupied; })
                .GroupBy(x => { ModelDevicePxi firstDevice = x.FirstOrDefault(); if (firstDevice == null) return string.Empty; return String.Format("{0}_{1}", firstDevice.ChassisNumber, firstDevice.OccupiedSlotList); });
           
            if (instrumentGroup != null)
            {
                foreach (var instrument in instrumentGroup)
                {
                    IEnumerable<IGrouping<String, ModelDevicePxi>> primaryDeviceList = instrument.Where(x => x.Any(pxiDevice => pxiDevice.Visible > 0));

                    if (primaryDeviceList != null)
                    {
                        // The first candidate is taken before hiding, so it can be made visible
                        // again afterwards. Candidate order follows GroupBy, which keeps the order
                        // in which the hardware reported the devices.
                        IGrouping<String, ModelDevicePxi> primaryDevice = primaryDeviceList.FirstOrDefault();

                        if (primaryDeviceList.Count() == 0 || primaryDeviceList.Count() > 1)
                        {
                            foreach (var child in primaryDeviceList)
                            {
                                child.ForEach(x => x.Visible = 0);
                            }
                        }

                        if (primaryDevice != null)
                            primaryDevice.ForEach(x => x.Visible = 1);
                    }
                }
            }
        }

        /// <summary>
        /// Groups instruments by the "chassis_slot" of their first function. For each slot it flags
        /// and lists the endpoints, applies the single-visible rule, and writes the joined endpoint
        /// string. SetIsMultiEndpoints must run before SetEndpoints because it fills the list that
        /// SetEndpoints consumes.
        /// </summary>
        private static void VerifyPrimaryEndpoint(IEnumerable<IGrouping<string, ModelDevicePxi>> pxiInstruments)
        {
            IEnumerable<IGrouping<String, IGrouping<String, ModelDevicePxi>>> instrumentGroup = pxiInstruments.GroupBy(x =>
            {
                ModelDevicePxi firstDevice = x.FirstOrDefault();
                if (firstDevice == null)
                    return string.Empty;
                return String.Format("{0}_{1}", firstDevice.ChassisNumber, firstDevice.SlotNumber);
            });

            if (instrumentGroup != null)
            {
                foreach (var instrument in instrumentGroup)
                {
                    List<String> endpointList = new List<string>();

                    SetIsMultiEndpoints(instrument, endpointList);
                    VerifyVisibleForMultiEndpoints(instrument);
                    SetEndpoints(instrument, endpointList);
                }
            }
        }

        /// <summary>
        /// Does nothing when the list is empty, as it is for a slot holding a single instrument.
        /// Otherwise every function of every instrument in the slot gets the same joined string.
        /// </summary>
        private static void SetEndpoints(IGrouping<String, IGrouping<String, ModelDevicePxi>> instrumentGroup, List<String> endpointList)
        {
            if (endpointList.Count > 0)
            {
                string multiEndpoint = GenerateMultiEndpoints(endpointList);

                foreach (IGrouping<String, ModelDevicePxi> child in instrumentGroup)
                {
                    foreach (ModelDevicePxi pxiDevice in child)
                    {
                        pxiDevice.Endpoints = multiEndpoint;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the endpoints with EndpointSeparator and no trailing separator; for example,
        /// "5_0_0" and "6_0_0" give "5_0_0;6_0_0".
        /// </summary>
        private static string GenerateMultiEndpoints(List<string> endpointList)
        {
            StringBuilder multiEndpointBuilder = new StringBuilder();
            for (int i = 0; i < endpointList.Count; i++)
            {
                string endpoint = endpointList[i];
                multiEndpointBuilder.Append(endpoint);

                if (i != endpointList.Count - 1)
                {
                    multiEndpointBuilder.Append(EndpointSeparator);
                }
            }
            return multiEndpointBuilder.ToString();
        }

        /// <summary>
        /// Acts only when a slot holds more than one instrument. It adds one unique
        /// "bus_device_function" endpoint per instrument and flags all their functions as
        /// multi-endpoint. For example, two instruments in chassis 1 slot 5 whose first functions
        /// are 5/0/0 and 6/0/0 yield "5_0_0" and "6_0_0".
        /// </summary>
        private static void SetIsMultiEndpoints(IGrouping<String, IGrouping<String, ModelDevicePxi>> instrumentGroup, List<String> endpointList)
        {
            if (instrumentGroup.Count() > 1)
            {
                foreach (var child in instrumentGroup)
                {
                    string endpoint = GenerateEndpoint(child);
                    if (!endpointList.Contains(endpoint))
                    {
                        endpointList.Add(endpoint);
                    }

                    child.ForEach(x =>
                    {
                        if (x.IsMultiEndpoints == false)
                            x.IsMultiEndpoints = true;
                    });
                }
            }
        }

        /// <summary>
        /// Same rule as VerifyPrimarySlot, applied to the instruments sharing one chassis and slot.
        /// It also runs for a single instrument: if any of its functions is visible, all of its
        /// functions become visible.
        /// </summary>
        private static void VerifyVisibleForMultiEndpoints(IGrouping<String, IGrouping<String, ModelDevicePxi>> instrumentGroup)
        {
            IEnumerable<IGrouping<String, ModelDevicePxi>> primaryDeviceList = instrumentGroup.Where(x => x.Any(pxiDevice => pxiDevice.Visible > 0));
            if (primaryDeviceList != null)
            {
                IGrouping<String, ModelDevicePxi> primaryDevice = primaryDeviceList.FirstOrDefault();

                if (primaryDeviceList.Count() == 0 || primaryDeviceList.Count() > 1)
                {
                    foreach (var child in primaryDeviceList)
                    {
                        child.ForEach(x => { x.Visible = 0; });
                    }
                }

                if (primaryDevice != null)
                    primaryDevice.ForEach(x => { x.Visible = 1; });
            }
        }

        /// <summary>
        /// Builds "bus_device_function" from the group's first function, or an empty string for an
        /// empty group.
        /// </summary>
        private static string GenerateEndpoint(IGrouping<string, ModelDevicePxi> instrumentGroup)
        {
            ModelDevicePxi device = instrumentGroup.FirstOrDefault();
            string endpoint = string.Empty;
            if (device != null)
            {
                endpoint = string.Format("{0}_{1}_{2}", device.Bus, device.Device, device.Function);
            }
            return endpoint;
        }

        /// <summary>
        /// A deferred query: each enumeration regroups devicesPresent by InstrumentKey, keeping the
        /// order in which keys first appear.
        /// </summary>
        private static IEnumerable<IGrouping<String, ModelDevicePxi>> GetPxiInstruments(List<ModelDevice> devicesPresent)
        {
            return devicesPresent.Where(x => x is ModelDevicePxi)
                                .Select(x => x as ModelDevicePxi)
                                .GroupBy(x => x.InstrumentKey);
        }

        #endregion

        #region fields

        private const String SpecialVisa = "pxi10";
        /// <summary>
        /// Separator placed between endpoints in the string written to ModelDevicePxi.Endpoints.
        /// </summary>
        private const String EndpointSeparator = ";";
        // Used to identify state of application startup since restarting
        // the PXI Resource Manager on every app load does not seem necessary.
        private static bool startup = true;

        /// <summary>
        /// Null until DoDiscovery or GetUnconfiguredInterfaces first resolves and initialises it;
        /// after that the same instance is reused.
        /// </summary>
        private IConfigDll _hw;
        private readonly String _handledInterfaceTypeName = typeof(ModelInterfacePxi).Name;
        /// <summary>
        /// Compared with a device record's RecordType in CanReconstitute.
        /// </summary>
        private readonly String _handledDeviceTypeName = typeof(ModelDevicePxi).Name;
        /// <summary>
        /// Used only in Initialize to register this agent's services.
        /// </summary>
        private readonly IServiceCollection mServices;
        /// <summary>
        /// Resolves IConfigDll and INotificationPublisher, and provides the statically-defined
        /// check and chassis info updates.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;
        /// <summary>
        /// Passed to the PXI resource manager restart request in DoPreRefresh.
        /// </summary>
        private readonly ILoggerFactory mLoggerFactory;
        #endregion
    }
}
