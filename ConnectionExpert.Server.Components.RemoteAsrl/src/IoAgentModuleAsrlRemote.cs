/*
 * Acts as the discovery, verification, persistence and manual-add agent for serial interfaces
 * reached through a remote host over LAN, with their instruments. Initialize must run first: it
 * registers this one instance under its agent id for every strategy role and resolves the
 * interface id managers. Discovery, verification and unconfigured-interface lookup each resolve a
 * hardware configuration service by that same id and bracket their queries with InitializeDll and
 * UninitializeDll. Discovery clones the model's interfaces and devices and returns refreshed,
 * deleted or new copies rather than editing the model. Verification can also query instrument
 * identity through a remote VISA client on a background thread with a time limit. Manual add
 * builds interface parameters and turns them back into an interface through the same data-record
 * path used for persistence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Components.IO;
using Connectivity.Common;
using System.Threading;
using ConnectionExpert.Server.Components.LAN;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.RemoteAsrl
{
    /// <summary>
    /// The agent id string serves both as the key for every registration and as the AgentName
    /// written into records; a record with an empty AgentName is treated as belonging to this
    /// agent.
    /// </summary>
    public class IoAgentModuleAsrlRemote : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IFindAvailableRemoteDevices
    {
        /// <summary>
        /// Registry that Initialize adds this agent to; the provider below is queried afresh on
        /// each call for the hardware layer, the remote client factory and the finder.
        /// </summary>
        readonly IServiceCollection mServices;
        readonly IServiceProvider mServiceProvider;
        readonly ILogger mLogger;

        readonly string _handledInterfaceTypeName = typeof(ModelInterfaceAsrlRemote).Name;
        readonly string _handledDeviceTypeName = typeof(ModelDeviceAsrlRemote).Name;
        /// <summary>
        /// Starts as "Automatic"; each ConstructElement call overwrites it with the LanProtocol of
        /// the chosen TCPIP interface, or resets it to "Automatic" when none is found.
        /// </summary>
        private string _lanProtocol = "Automatic";

        /// <summary>
        /// Both id managers stay null until Initialize resolves them by their keys.
        /// </summary>
        private InterfaceIdManager _visaIdManager;
        private InterfaceIdManager _siclIdManager;

        /// <summary>
        /// Null until PublishProgressMessageTarget is called; FindDevices passes whatever it holds
        /// to the finder service.
        /// </summary>
        private Action<RemoteInfo> progressCallback;

        /// <summary>
        /// Defaults to the timed identity query path with a limit of 10000 ms, so DoVerify never
        /// blocks longer than that on one device's identity read unless SynchronousIoMode is turned
        /// on.
        /// </summary>
        public IoAgentModuleAsrlRemote(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mServices = services;
            mLogger = loggerFactory.CreateLogger<IoAgentModuleAsrlRemote>();

            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000; // 10 seconds
        }

        /// <summary>
        /// The static getters back the instance properties AgentId, AgentName, VisaIntfaceType,
        /// EnableExportDefault and AutoConfigurePriority, so static and instance values always
        /// agree.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentAsrlRemote";
        }

        /// <summary>
        /// Returns null; CanReconstitute for device records compares the Interface field against
        /// this, so non-instrument records match only when that field reads back as null.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return null;
        }

        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VISAINTF_ASRL);
        }

        public static bool GetEnableExportDefault()
        {
            return true;
        }

        public static int GetAutoConfigPriority()
        {
            return -200;
        }

        public bool SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        public override string AgentId => GetAgentId();
        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryRemote;

        /// <summary>
        /// IConfigDll is registered under AgentId, and the other methods resolve it by AgentName,
        /// which returns the same string, so DoDiscovery, DoVerify and GetUnconfiguredInterfaces
        /// find this hardware layer only after Initialize has run.
        /// </summary>
        public override void Initialize()
        {
            mServices.TryAddEnumerable<IConfigDll, HwConfigAsrlRemote>(AgentId);

            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            mServices.TryRegisterInstance<IFindAvailableRemoteDevices>(AgentId, this);

            _visaIdManager = mServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
            _siclIdManager = mServiceProvider.GetService<InterfaceIdManager>("SICLInterfaceIds");
        }

        /// <summary>
        /// With one of this agent's interfaces as root only that interface is scanned; with any
        /// other root every model interface is passed on and InterfaceDoDiscovery skips the foreign
        /// ones. When no hardware layer resolves, an empty list is returned and the DLL is never
        /// initialized.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            var list = new List<ModelElement>();

            var interfaceId = discoveryRoot as ModelInterfaceAsrlRemote;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw == null)
            {
                return list;
            }
            hw.InitializeDll();

            var interfaces = model.GetInterfaces();

            if (interfaceId != null)
            {
                InterfaceDoDiscovery(hw, interfaceId, model, list);
            }
            else
            {
                foreach (var intf in interfaces)
                {
                    InterfaceDoDiscovery(hw, intf, model, list);
                }
            }

            hw.UninitializeDll();

            return list;
        }

        /// <summary>
        /// Works on a clone so the model's own interface stays untouched, and adds the clone before
        /// its devices, so the result lists each interface followed by its devices.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface,
            IInstrumentRepository model, List<ModelElement> list)
        {
            // Only interfaces configured by this module type belong
            var intf = modelInterface as ModelInterfaceAsrlRemote;
            if (intf == null)
            {
                return;
            }
            mLogger.LogInformation($"{"RemoteAsrl.InterfaceDoDiscovery"}: finding devices on {modelInterface}.");

            var newInterface = (ModelInterfaceAsrlRemote)intf.Clone();
            // fix up the tcpip interface id if it wasn't yet figured out during discovery
            if (string.IsNullOrEmpty(newInterface.TcpipInterfaceId) &&
                !string.IsNullOrEmpty(newInterface.LocalLANName))
            {
                var interfaces = model.All();
                foreach (var hio in interfaces)
                {
                    var tcpipInterface = hio as ModelInterfaceTcpip;
                    if (tcpipInterface != null && tcpipInterface.SiclInterfaceId == newInterface.LocalLANName)
                    {
                        newInterface.TcpipInterfaceId = tcpipInterface.VisaName;
                        break;
                    }
                }
            }
            list.Add(newInterface);
            // The original interface is passed for child lookup in the model, the copy for
            // receiving the updated device flags.
            FindAndUpdateDevices(hw, list, intf, newInterface, model);
        }

        /// <summary>
        /// Reconciles the model's devices under one interface with those the hardware layer
        /// reports. Example: model holds A and B, hardware reports B and C; the result gains A
        /// marked Deleted, B refreshed with the hardware addresses, and C as new. The copy's
        /// DeviceStaticallyDefined and DeviceAutoIdentify end up with the values set by the last
        /// device processed, here C.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement,
            ModelInterface interfaceElementCopy, IInstrumentRepository model)
        {
            // Get a list of the devices we currently know about
            var existingDevices = new List<ModelDeviceAsrlRemote>();
            // The only caller passes a ModelInterfaceAsrlRemote clone, so this cast yields the
            // copy whose flags are updated below.
            var newInterface = interfaceElementCopy as ModelInterfaceAsrlRemote;
            foreach (var childElement in model.GetChildren(interfaceElement))
            {
                var device = childElement as ModelDeviceAsrlRemote;
                if (device != null)
                {
                    var newDevice = (ModelDeviceAsrlRemote)device.Clone();
                    // Parent points at the model's interface, giving the clones the same parent
                    // link as the originals.
                    newDevice.Parent = interfaceElement;
                    existingDevices.Add(newDevice);
                }
            }

            // Find out about the devices this agent knows about
            var devicesFound = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            // See if any of the devices this agent knows about are new
            foreach (var existingDevice in existingDevices)
            {
                ModelDevice foundDevice = null;

                foreach (var deviceFound in devicesFound)
                {
                    // Stops at the first equivalent hardware device, so each existing device
                    // consumes at most one hardware entry.
                    if (deviceFound.IsEquivalent(existingDevice))
                    {
                        // Keeps the model device's identity and settings but resets the
                        // verification state and takes the current addresses from the hardware, so
                        // the device is verified again.
                        var newDevice = (ModelDeviceAsrlRemote)existingDevice.Clone();
                        newDevice.Verified = false;
                        newDevice.Failed = false;
                        newDevice.Deleted = false;
                        newDevice.VisaName = deviceFound.VisaName;
                        newDevice.SiclAddress = deviceFound.SiclAddress;

                        newInterface.DeviceStaticallyDefined = newDevice.StaticallyDefined;
                        newInterface.DeviceAutoIdentify = newDevice.AutoIdentify;

                        list.Add(newDevice);
                        foundDevice = deviceFound;
                        break;
                    }
                }

                if (foundDevice == null)
                {
                    // The device wasn't found by the hardware layer
                    var lostDevice = (ModelDeviceAsrlRemote)existingDevice.Clone();
                    lostDevice.Deleted = true;
                    // A device the hardware no longer reports clears DeviceStaticallyDefined,
                    // though a later matched or new device can set it again.
                    newInterface.DeviceStaticallyDefined = false;
                    list.Add(lostDevice);
                }
                else
                {
                    // Remove the found device so we don't try to find it again below
                    devicesFound.Remove(foundDevice);
                }
            }

            // Any devices left over are new
            foreach (var device in devicesFound)
            {
                // New devices are tied to the model's interface, not the copy, and inherit its
                // agent name.
                device.ParentId = interfaceElement.PersistentId;
                device.AgentName = interfaceElement.AgentName;
                device.Parent = interfaceElement;

                mLogger.LogInformation($"{"RemoteAsrl.InterfaceDoDiscovery"}: {device} is new");

                newInterface.DeviceStaticallyDefined = device.StaticallyDefined;
                newInterface.DeviceAutoIdentify = device.AutoIdentify;

                list.Add(device);
            }
        }

        public string AgentName => GetAgentId();
        public string VisaIntfaceType => GetVisaIntfTypeString();
        public bool EnableExportDefault => GetEnableExportDefault();
        public int AutoConfigurePriority => GetAutoConfigPriority();

        /// <summary>
        /// Accepts an interface record only when the agent matches (empty counts as this agent),
        /// VisaName contains ASRL in any case, and LANName is non-empty. Example: VisaName "asrl3",
        /// AgentName empty and LANName "lan[host1]:ser" is accepted.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            var lanname= raw.GetString("LANName");

            var visaName = raw.GetString("VisaName").ToUpper();
            var agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }
            var isAsrl = false;
            var type = raw.GetString("RecordType");
            if (agentName == AgentId && visaName.Contains("ASRL") && !string.IsNullOrEmpty(lanname))
            {
                isAsrl = true;
            }
            return isAsrl;
        }

        /// <summary>
        /// Instrument records need a VISA address containing ASRL but not VISAINTFRSRC, plus a '['
        /// in the SICL address, which matches the bracketed host form built by ConstructElement.
        /// Example: VisaAddress "ASRL3::INSTR" with SiclAddress "lan[host1]:ser" is accepted.
        /// </summary>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            var interfaceId = raw.GetString("Interface");
            var visaAddress = raw.GetString("VisaAddress").ToUpper();
            var siclAddress = raw.GetString("SiclAddress");
            var agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }
            var isAsrl = false;
            var type = raw.GetString("RecordType");
            if (type == "Instrument")
            {
                if (agentName == GetAgentId() && ((visaAddress.Contains("ASRL") && (!visaAddress.Contains("VISAINTFRSRC")) && (siclAddress.Contains("[")))))
                {
                    isAsrl = true;
                }
            }
            else
            {
                // Any record type other than Instrument matches only through the agent and
                // interface checks.
                if (agentName == AgentId
                    && interfaceId == GetTulipDriverName())
                {
                    isAsrl = true;
                }
            }
            return isAsrl;
        }

        /// <summary>
        /// Returns null for a null or rejected record. Common properties come first, then the
        /// remote-serial fields; the interface is always marked statically defined with
        /// DeviceStaticallyDefined true whatever the record stored, and Dirty is cleared so a
        /// freshly loaded element does not count as changed.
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
            var element = new ModelInterfaceAsrlRemote();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, element);

            // Only a record without AgentName gets the default; a stored agent name is left as
            // extracted.
            if (string.IsNullOrEmpty(raw.GetString("AgentName")))
            {
                element.AgentName = AgentId;
            }
            element.Hostname = raw.GetString("Hostname");
            element.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            element.LocalLANName = raw.GetString("LocalLANName");
            element.LANName = raw.GetString("LANName");
            element.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");
            element.DeviceAutoIdentify = raw.GetBool("DeviceAutoIdentify");

            element.DeviceStaticallyDefined = true;
            element.StaticallyDefined = true;
            element.Dirty = false;

            return element;
        }

        /// <summary>
        /// Uses the same acceptance rules as the device CanReconstitute; PersistentId is read from
        /// the record only when the common extraction left it null.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (CanReconstitute(raw) == false)
            {
                return null;
            }
            var element = new ModelDeviceAsrlRemote();
            ExtractCommonDevicePropertiesFromNVPairs(raw, element);
            if (string.IsNullOrEmpty(raw.GetString("AgentName")))
            {
                element.AgentName = AgentId;
            }
            if (element.PersistentId == null)
            {
                element.PersistentId = raw.GetString("PersistentId");
            }
            return element;
        }

        /// <summary>
        /// Writes the keys that ReconstituteInterface reads back; AgentName is always written as
        /// this agent's id whatever the element carried. Booleans are stored through ToString, for
        /// example "True".
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            var properties = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, properties);

                properties.AddProperty("AgentName", AgentId);
                properties.AddProperty("VisaIntfType", VisaIntfaceType);
            }
            var value = intfc as ModelInterfaceAsrlRemote;
            if (value != null)
            {
                var asrlRemoteInterface = value;
                properties.AddProperty("Hostname", asrlRemoteInterface.Hostname);
                properties.AddProperty("RemoteSiclIntf", asrlRemoteInterface.RemoteSiclIntf);
                properties.AddProperty("LocalLANName", asrlRemoteInterface.LocalLANName);
                properties.AddProperty("LANName", asrlRemoteInterface.LANName);
                properties.AddProperty("TcpipInterfaceId", asrlRemoteInterface.TcpipInterfaceId);
                properties.AddProperty("DeviceStaticallyDefined", asrlRemoteInterface.DeviceStaticallyDefined.ToString());
                properties.AddProperty("DeviceAutoIdentify", asrlRemoteInterface.DeviceAutoIdentify.ToString());
            }
            return properties;
        }

        /// <summary>
        /// The record is keyed by the parent id; a device of any other model type produces a record
        /// with no properties.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var repr = new DeviceDataRecord(device.ParentId);

            // Store common ConfigApi properties
            var modelDevice = device as ModelDeviceAsrlRemote;
            if (modelDevice != null)
            {
                AddCommonDevicePropertiesAsNVPairs(device, repr);

                // Store common module configuration information
                repr.AddProperty("AgentName", AgentId);
            }
            return repr;
        }

        //-------------------------------------------------------------------
        //     public methods exposed to link handlers and UI
        //-------------------------------------------------------------------
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            var foundInterfaces = new List<ModelInterface>();

            return foundInterfaces.ToArray();
        }

        /// <summary>
        /// Returns hardware-reported interfaces that no configured interface of this type matches;
        /// a match needs the same AgentName and IsEquivalent. Without a hardware layer or model the
        /// result is empty.
        /// </summary>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            var foundInterfaces = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();
            }
            else
            {
                return foundInterfaces.ToArray();
            }

            var configuredInterfaces = model.GetInterfaces();

            foreach (var intfc in hw.GetAvailableInterfaces())
            {
                var candidateIntfc = intfc as ModelInterfaceAsrlRemote;

                var match = false;

                foreach (var configElement in configuredInterfaces)
                {
                    var configIntfc = configElement as ModelInterfaceAsrlRemote;
                    if (configIntfc != null && configIntfc.AgentName == candidateIntfc.AgentName && configIntfc.IsEquivalent(candidateIntfc))
                    {
                        match = true;
                        break;
                    }
                }

                if (!match)
                {
                    foundInterfaces.Add(intfc);
                }
            }

            return foundInterfaces.ToArray();
        }

        //-------------------------------------------------------------------
        //     Verify Strategy
        //-------------------------------------------------------------------
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            // Flags start as verified and failed, so the element stays failed unless the hardware
            // layer's VerifyElement clears Failed; with no hardware layer it is reported as not
            // present.
            var el = element.Clone();

            el.Verified = true;
            el.Failed = true;

            // First do generic verification that this is something that SICL can talk to
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(el);
                hw.UninitializeDll();
            }

            if (el.Failed)
            {
                mLogger.LogInformation($"{"RemoteAsrl.InterfaceDoDiscovery"}: {el.VisaName} is not present.");
            }
            else
            {
                // An interface that passes the hardware check needs nothing more.
                if (el is ModelInterfaceAsrlRemote)
                {
                }
                else if (el is ModelDeviceAsrlRemote)
                {
                    // Get parent interface
                    var element2 = el as ModelDeviceAsrlRemote;
                    ModelInterfaceAsrlRemote intf = null;
                    // The parent is looked up with the element as passed in, not with the clone.
                    var parent = model.GetParent(element);
                    if (parent != null)
                    {
                        intf = parent as ModelInterfaceAsrlRemote;
                    }

                    if (intf != null)
                    {
                        // Records the parent's VISA name and LANName as its last-known location.
                        element2.LastKnownParentVisaName = intf.VisaName;
                        element2.LastKnownParentSiclInterfaceId = intf.LANName;
                        // Failed and Warning follow whether the query left a failure or warning
                        // reason; identity fields are copied only when both are clear. Example: a
                        // timeout sets only WarningReason, so Warning becomes true, the identity
                        // fields stay as they were and both reasons are copied.
                        if (element2.AutoIdentify)
                        {
                            var data = new DeviceIdentifyingData();
                            if (SynchronousIoMode)
                            {
                                GetDeviceAttributes(element2.VisaName, data);
                            }
                            else
                            {
                                GetDeviceAttributesTimed(element2.VisaName, data, AsynchronousIoTimeoutMilliseconds);
                            }
                            element2.Failed = !string.IsNullOrEmpty(data.FailedReason);
                            element2.Warning = !string.IsNullOrEmpty(data.WarningReason);
                            if (!element2.Failed && !element2.Warning)
                            {
                                element2.Manufacturer = data.Manufacturer;
                                element2.ModelNumber = data.ModelNumber;
                                element2.SerialNumber = data.SerialNumber;
                                element2.FirmwareRevision = data.FirmwareRevision;
                            }
                            else
                            {
                                element2.FailedReason = data.FailedReason;
                                element2.WarningReason = data.WarningReason;
                            }
                        }
                        else
                        {
                            // Without auto-identify a device that passed the hardware check counts
                            // as good with no query sent, and any old reasons are cleared.
                            element2.FailedReason = string.Empty;
                            element2.WarningReason = string.Empty;
                            element2.Failed = false;
                            element2.Warning = false;
                        }
                    }
                    else
                    {
                        // A device whose parent is missing or of another type is failed even if
                        // the hardware check passed.
                        element2.Failed = true;
                        element2.FailedReason = "No parent interface was found for this device.";
                    }
                }
                else
                {
                    // Don't know what to with this. Need to log an error
                    el.FailedReason = "This is not a valid element for this agent.";
                    mLogger.LogError(el.FailedReason);
                }
            }
            return el;
        }

        /// <summary>
        /// Runs GetDeviceAttributes on a background thread, so the thread does not keep the process
        /// alive, and waits up to timeoutMs. A timeout is reported as a warning rather than a
        /// failure, so DoVerify marks the device Warning and not Failed.
        /// </summary>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {

            var attrThread = new Thread(() =>
            {
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException ex)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    ex.Handle(mLogger);
                }
            });

            var sw = new Stopwatch();
            sw.Restart();

            attrThread.IsBackground = true;
            attrThread.Start();
            var success = attrThread.Join(timeoutMs);
            if (!success)
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                mLogger.LogError($"Timeout while getting device attributes of {visaAddress}");
            }

            sw.Stop();
            // One line logs the IDN string or the failure reason; a warning gets its own extra
            // line, so a timeout logs twice.
            if (deviceData.FailedReason == string.Empty)
            {
                mLogger.LogInformation($"{sw.ElapsedMilliseconds} milliseconds: {visaAddress} IDN = {deviceData.IdnString}");
            }
            else
            {
                mLogger.LogInformation($"{sw.ElapsedMilliseconds} milliseconds: {visaAddress} failed - {deviceData.FailedReason}");
            }
            if (deviceData.WarningReason != string.Empty)
            {
                mLogger.LogInformation($"{sw.ElapsedMilliseconds} milliseconds: {visaAddress} warning - {deviceData.WarningReason}");
            }
        }

        /// <summary>
        /// Opens a default resource manager, opens the device, reads and parses its identity and
        /// closes both sessions. Failures of either open call or any exception are written to
        /// FailedReason, which DoVerify turns into Failed.
        /// </summary>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                var vdef = mServiceProvider.GetService<IIORemoteClientFactory>();
                var rio = vdef.GetRemoteKeysightVisaClient();

                if (rio != null)
                {
                    rio.SetUseKeysightVisa(true);
                    var status = VisaConstants.VI_ERROR_IO;
                    int rmSession;

                    // Open defalt session to use viOpen, etc. on
                    status = rio.ViOpenDefaultRM(out rmSession);
                    // VISA status codes of zero or above mean success or a warning completion, so
                    // both continue.
                    if (status >= VisaConstants.VI_SUCCESS)
                    {
                        int sessionDevice;
                        status = rio.ViOpen(rmSession,
                            visaAddress,
                            VisaConstants.VI_NULL,
                            VisaConstants.VI_NULL,
                            out sessionDevice);

                        if (status >= VisaConstants.VI_SUCCESS)
                        {
                            // Set timeout attribute, ignore if not supported (eg GPIB)
                            rio.ViSetAttribute(sessionDevice, VisaConstants.VI_ATTR_TMO_VALUE, 2000);

                            // Read identifying data; ignore parse errors, gets what is there
                            deviceData.ReadAndParseIdnStringData(rio, sessionDevice, visaAddress);
                            rio.ViClose(sessionDevice);
                            // Example: a reply with manufacturer but no firmware field yields
                            // FirmwareRevision "<Unknown Revision>", so the device still shows a
                            // complete identity.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                // Some instruments report manufacturer but don't report firmware, so fill it in
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                            }
                        }
                        else
                        {
                            mLogger.LogInformation($"viOpen({visaAddress}) ERROR");
                            deviceData.FailedReason =
                                "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason =
                            "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }
                    // The resource manager session is closed whether or not the device opened.
                    rio.ViClose(rmSession);
                }
                // The client goes back to the factory once the sessions are done.
                vdef.UngetRemoteClient(rio);
            }
            catch (Exception ex)
            {
                deviceData.FailedReason = string.Format("Threw an exception: {0}", ex);
            }
        }

        //-------------------------------------------------------------------
        //     ManuallyAdd Strategy
        //-------------------------------------------------------------------

        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            var names = new List<string>();
            names.Add("Remote serial instrument");
            return names;
        }

        /// <summary>
        /// Lists the VISA names of every model interface of the given VISA type, which
        /// GetManualAddParameters treats as taken.
        /// </summary>
        private IEnumerable<string> GetUsedVisaIds(IInstrumentRepository model, string baseInterfaceName)
        {
            var usedIds = model.GetInterfacesOfVisaType(baseInterfaceName);
            var ids = new List<string>();
            foreach (var id in usedIds)
            {
                ids.Add(id.VisaName);
            }
            return ids;
        }

        /// <summary>
        /// Lists the VISA names of every TCPIP interface in the model.
        /// </summary>
        private IEnumerable<string> GetAvailableTcpipAddresses(IInstrumentRepository model)
        {
            var tcpipInterfaces = model.GetInterfacesOfVisaType("TCPIP");
            var names = new List<string>();
            foreach (var id in tcpipInterfaces)
            {
                names.Add(id.VisaName);
            }
            return names;
        }

        /// <summary>
        /// For the remote serial name, picks the lowest free ASRL number from 1 to 255 and returns
        /// that interface's parameters; an unknown name or a full range yields an empty dictionary.
        /// </summary>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            var methodName = "RemoteAsrl.GetManualAddParameters";
            mLogger.LogInformation($"++{methodName} deviceName:{deviceName}");
            IMetaDictionary ret = new MetaDictionary();
            ModelInterfaceAsrlRemote elem = null;

            if (deviceName.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                var baseInterfaceName = "ASRL";

                // Create a new ASRL interface to add, with a new asrl interface ID.
                elem = new ModelInterfaceAsrlRemote();
                if (elem == null)
                {
                    return ret;
                }

                var takenLocalLANNames = GetUsedVisaIds(model, baseInterfaceName);

                var idNumber = 1;
                const int numberOfAddresses = 255;

                var newName = $"{baseInterfaceName}1";

                var addrAssignable = false;
                // Example: with ASRL1 and ASRL2 taken, addr 3 gives ASRL3; if ASRL1 to ASRL255 are
                // all taken, the loop ends without a name.
                for (var addr = idNumber; addr <= numberOfAddresses; addr++)
                {
                    newName = baseInterfaceName + addr;
                    if (!takenLocalLANNames.Contains(newName))
                    {
                        elem.VisaInterfaceId = newName;
                        addrAssignable = true;
                        break;
                    }
                }

                if (!addrAssignable)
                {
                    return ret;
                }

                elem.StaticallyDefined = true;
                ret = ApiRepresentationAsrlRemote.MakeInterfaceParameters(this, elem);
            }
            else
            {
                mLogger.LogInformation($" deviceName:{deviceName}, unknown device type");
            }
            return ret;
        }

        /// <summary>
        /// Copies each string key into a data record and reconstitutes it, so the interface checks
        /// apply: the parameters need an ASRL VisaName and a non-empty LANName, otherwise the
        /// result is null.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement ret = null;

            // Get all the properties and add them to an ApiDataRecord
            var keys = parameters.GetDeepKeys();

            var persistentId = parameters.GetString("PersistentId", string.Empty);
            if (name.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                var repr = new InterfaceDataRecord(persistentId);

                foreach (var key in keys)
                {
                    var keyStr = key as string;
                    if (keyStr != null)
                    {
                        var value = parameters.GetString(keyStr);
                        repr.AddProperty(keyStr, value);
                    }
                }

                ret = ReconstituteInterface(repr);
                var originalTcpipName = repr.GetString("TcpipInterfaceId");
                // An empty or missing TcpipInterfaceId falls back to TCPIP0.
                var interfaceName = originalTcpipName == null || originalTcpipName == "" ? "TCPIP0" : repr.GetString("TcpipInterfaceId");
                var selectedIface =
                    (ModelInterfaceTcpip)model.FindByVisaName(interfaceName);

                string siclInterfaceName;

                // Without a matching TCPIP interface the SICL name falls back to "lan" and the
                // protocol to "Automatic".
                if (selectedIface != null)
                {
                    siclInterfaceName = selectedIface.SiclInterfaceId;
                    _lanProtocol = selectedIface.LanProtocol;
                }
                else
                {
                    siclInterfaceName = "lan";
                    _lanProtocol = "Automatic";
                }

                var newElement = ret as ModelInterfaceAsrlRemote;
                if (newElement != null)
                {
                    newElement.LocalLANName = siclInterfaceName;

                    // Rebuilds LANName from its parts; for example LocalLANName "lan", Hostname
                    // "host1" and RemoteSiclIntf "ser" give "lan[host1]:ser", the bracket form the
                    // device record check looks for.
                    newElement.LANName = $"{newElement.LocalLANName}[{newElement.Hostname}]:{newElement.RemoteSiclIntf}";

                    newElement.DeviceStaticallyDefined = true;
                }
            }

            // Links the element to its parent in the model when only the parent id is set.
            if (ret != null && ret.Parent == null && ret.ParentId.Length > 0)
            {
                ret.Parent = model.FindById(ret.ParentId);
            }

            return ret;
        }

        /// <summary>
        /// Lists each remote serial interface as an edit name, for example "Remote serial
        /// instrument ASRL3::INSTR".
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            var names = new List<string>();
            var list = model.GetInterfaces().Where(e => e is ModelInterfaceAsrlRemote).Select(e => $"{"Remote serial instrument"} {e.VisaName}::INSTR").ToList();
            names.AddRange(list);

            return names;
        }

        /// <summary>
        /// Reverses the edit-name format: removes the prefix, trims, and cuts at the first colon,
        /// so "Remote serial instrument ASRL3::INSTR" looks up "ASRL3". An unknown name returns an
        /// empty dictionary.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary ret = new MetaDictionary();
            var name = "";
            var deviceName = "";

            if (editName.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                name = editName.Replace("Remote serial instrument", string.Empty).Trim();
                deviceName = name.Contains(':') ? name.Substring(0, name.IndexOf(':')) : name;
                var element = model.FindByVisaName(deviceName);
                if (element == null)
                {
                    return ret;
                }
                ret = ApiRepresentationAsrlRemote.MakeInterfaceParameters(this, (ModelInterfaceAsrlRemote)element);
            }
            return ret;

        }

        /// <summary>
        /// Editing an existing element is not supported; callers always get NotSupportedException.
        /// </summary>
        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            throw new NotSupportedException();
        }

        //-------------------------------------------------------------------
        //     Delete interface Strategy
        //-------------------------------------------------------------------
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository repository)
        {
            ModelElement parent = null;
            ModelElement parentInterface = null;

            var mel = repository.FindById(name);
            if (mel != null)
            {
                parent = repository.FindById(mel.ParentId);
            }

            var list = new List<ModelElement>(repository.DefaultDeleteDevice(name));

            // If the parent exists, mark it as updated
            if (parent != null)
            {
                parentInterface = parent.Clone();
                parentInterface.Deleted = true;
                list.Add(parentInterface);
            }

            return list;
        }

        /// <summary>
        /// Delegates the server search for ASRL to the finder service, passing the local SICL LAN
        /// name and the callback set by PublishProgressMessageTarget, which is null if it was never
        /// called.
        /// </summary>
        public IEnumerable<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            var _remoteInterfaceFinder = mServiceProvider.GetService<IRemoteInterfaceFinder>();
            return _remoteInterfaceFinder.DiscoverServers(VisaInterfaceType.VISAINTF_ASRL, localSiclLanName, progressCallback);
        }

        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            progressCallback = callback;
        }

        /// <summary>
        /// Asks the finder service to stop searching and returns what it reports.
        /// </summary>
        public IEnumerable<RemoteInfo> CancelFind()
        {
            var _remoteInterfaceFinder = mServiceProvider.GetService<IRemoteInterfaceFinder>();
            return _remoteInterfaceFinder.CancelFind();
        }
    }
}
