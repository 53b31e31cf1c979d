/*
 * Implements the agent for USB interfaces reached through a remote host. It registers itself and a
 * configuration DLL under its agent id, then discovers, verifies, saves, loads and manually adds
 * those interfaces and the instruments under them. Discovery and verification resolve an
 * IConfigDll from the service provider under the same id that Initialize registered it with, so
 * Initialize must run first. Each piece of hardware work runs between InitializeDll and
 * UninitializeDll. Device verification also opens the instrument through a remote VISA client to
 * read its identification, either inline or on a worker thread bounded by a timeout. Stored
 * records and model objects are converted both ways through name-value properties with matching
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Components.LAN;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.RemoteUsb
{
    /// <summary>
    /// One instance serves every interface listed here; Initialize registers this same object under
    /// the agent id for each of them.
    /// </summary>
    public class IoAgentModuleUsbRemote : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IFindAvailableRemoteDevices
    {
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceUsbRemote).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceUsbRemote).Name;
        private readonly IServiceCollection mServices;
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;
        /// <summary>
        /// Set by ConstructElement to the LanProtocol of the TCPIP interface it picked, or back to
        /// "Automatic" when no such interface exists.
        /// </summary>
        private string _lanProtocol = "Automatic";

        private InterfaceIdManager _visaIdManager;
        private InterfaceIdManager _siclIdManager;

        /// <summary>
        /// Stays null until PublishProgressMessageTarget is called; FindDevices passes whatever is
        /// stored at call time to the remote finder.
        /// </summary>
        private Action<RemoteInfo> progressCallback;

        public IoAgentModuleUsbRemote(IServiceCollection services, IServiceProvider serviceProvider,
            ILoggerFactory loggerFactory)
        {
            if (services == null) throw new ArgumentNullException("services");
            if (serviceProvider == null) throw new ArgumentNullException("serviceProvider");
            // Both dependencies are checked above, but loggerFactory is used directly, so a null
            // factory fails here with a null dereference.
            mServiceProvider = serviceProvider;
            mServices = services;
            mLogger = loggerFactory.CreateLogger<IoAgentModuleUsbRemote>();
            // These defaults make DoVerify read identification on a worker thread and stop waiting
            // after 10000 ms, unless a caller sets SynchronousIoMode to true.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// This id is the key for every service registration, the IConfigDll lookup, and the
        /// AgentName written into saved records.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentUsbRemote";
        }

        public static string GetTulipDriverName()
        {
            // Returning null means the non-instrument branch of CanReconstitute(DeviceDataRecord)
            // accepts a record only when its "Interface" value compares equal to null.
            return null;
        }

        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Usb);
        }

        public static bool GetEnableExportDefault()
        {
            return true;
        }

        public static int GetAutoConfigPriority()
        {
            return -300;
        }

        #region IIoAgent

        public bool SynchronousIoMode { get; set; }

        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        #endregion

        #region Base class overrides

        public override string AgentId
        {
            get { return GetAgentId(); }
        }

        public override DiscoveryStage Stage
        {
            // Discovery for this agent runs in the local discovery stage.
            get { return KnownDiscoveryStages.DiscoveryLocal; }
        }


        public override void Initialize()
        {
            // only register with the caller's IServiceCollection if our IIoAgent isn't already registered
            // First set static services for this IO type, later use these for discovery and verify
            mServices.TryAddEnumerable<IConfigDll, HwConfigUsbRemote>(AgentId);
            // Registering the same instance under each interface lets callers resolve any of them
            // by AgentId and always reach this object.
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            mServices.TryRegisterInstance<IFindAvailableRemoteDevices>(AgentId, this);

            _visaIdManager = mServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
            _siclIdManager = mServiceProvider.GetService<InterfaceIdManager>("SICLInterfaceIds");
        }


        // This is the IDiscoveryStrategy interface
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            // Interface clones and their devices are appended in discovery order, and an empty
            // list comes back when no configuration DLL is registered.
            var rslt = new List<ModelElement>();

            // When the root is null or is not a remote USB interface, every configured interface
            // is visited; InterfaceDoDiscovery skips any that are not remote USB.
            var intfc = discoveryRoot as ModelInterfaceUsbRemote;

            // AgentName returns the same string as AgentId, so this finds the HwConfigUsbRemote
            // registered by Initialize.
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw == null) return rslt;

            // All calls into the DLL from InterfaceDoDiscovery and FindAndUpdateDevices happen
            // between this call and UninitializeDll below.
            hw.InitializeDll();

            var interfaceList = model.GetInterfaces();
            if (intfc == null)
            {
                //We need to discover all configured interfaces
                foreach (var modelElement in interfaceList)
                {
                    InterfaceDoDiscovery(hw, modelElement, model, rslt);
                }
            }
            else
            {
                InterfaceDoDiscovery(hw, intfc, model, rslt);
            }

            hw.UninitializeDll();
            return rslt;
        }

        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
        {
            // Elements of other interface types produce nothing, which is what makes the
            // discover-all loop in DoDiscovery safe to run over the full interface list.
            var intfc = modelInterface as ModelInterfaceUsbRemote;
            if (intfc != null)
            {
                this.mLogger.LogInformation(string.Format("{0}: finding devices on {1}.", "RemoteUsb.InterfaceDoDiscovery", modelInterface));

                // Working on a clone means the TcpipInterfaceId filled in below is set only on the
                // reported copy, not on the object held by the repository.
                var _intfc = (ModelInterfaceUsbRemote)intfc.Clone();

                //Use the TCPIP interface id if none was specified
                if (string.IsNullOrEmpty(_intfc.TcpipInterfaceId))
                {
                    // LocalLANName is matched against each TCPIP interface's SiclInterfaceId, and
                    // the first match wins. For example, LocalLANName "lan" matching a TCPIP
                    // interface whose VisaName is "TCPIP0" gives TcpipInterfaceId "TCPIP0"; with
                    // no match the id stays empty.
                    if (!string.IsNullOrEmpty(_intfc.LocalLANName))
                    {
                        foreach (var lanIntfc in model.All())
                        {
                            var lanInterface = lanIntfc as ModelInterfaceTcpip;
                            if (lanInterface != null && lanInterface.SiclInterfaceId == _intfc.LocalLANName)
                            {
                                _intfc.TcpipInterfaceId = lanInterface.VisaName;
                                break;
                            }
                        }
                    }
                }

                // The interface goes in ahead of its devices, so results list each interface
                // before its children.
                list.Add(_intfc);

                //Find the children of the interface for update
                FindAndUpdateDevices(hw, list, intfc, model);
            }
        }

        /// <summary>
        /// This method has two purposes.
        /// 1. To find a list of the instruments connected at the visaInterfaceInfo object
        ///    that match entries that already exist in the ConfigStore.
        /// 2. To report as "found" all of the currently configured instruments for the visaInterfaceInfo class
        ///    regardless of whether they are present or not.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
        {
            // First get all the instrument strings that are in the config store
            var instrumentList = new List<ModelDeviceUsbRemote>();
            // Only children of type ModelDeviceUsbRemote are compared; each is cloned so the flag
            // and address changes below leave the repository objects unchanged.
            var children = model.GetChildren(interfaceElement);
            foreach (var modelElement in children)
            {
                var instrument = modelElement as ModelDeviceUsbRemote;
                if (instrument != null)
                {
                    var _instrument = (ModelDeviceUsbRemote)instrument.Clone();
                    instrumentList.Add(_instrument);
                }
            }

            // Now get the list of instruments currently present at the interface.
            var foundList = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            //For each configured instrument find the matching device in the list of found instruments.
            //If we find a match then add the corresponding found device to the table.
            //otherwise make a private copy of the instrument name and report it as not present.
            //Then delete the instrument name from the found list.
            foreach (var instrument in instrumentList)
            {
                // Example: configured A and B, with A' and C found. A matches A' and is reported
                // with A''s addresses, B is reported as Failed with built addresses, and C is
                // appended afterwards as a new device.
                ModelDevice match = null;

                //Test the instrument attributes against each candidate device
                foreach (var candidate in foundList)
                {
                    // Each configured instrument takes the first equivalent candidate; because a
                    // matched candidate is removed below, one found device can satisfy only one
                    // configured instrument.
                    if (candidate.IsEquivalent(instrument))
                    {
                        //We found a matching candidate.
                        var dev = (ModelDeviceUsbRemote)instrument.Clone(); //We want to keep the configured instrument properties.

                        //Mark this device as matched
                        dev.Verified = false;
                        // Clearing Failed and Deleted marks the configured entry as present again;
                        // Verified stays false until DoVerify runs.
                        dev.Failed = false;
                        dev.Deleted = false;

                        //Save the parameters we need from the found device
                        dev.VisaName = candidate.VisaName;
                        // Only the live addresses come from the found device; every other property
                        // keeps the configured value.
                        dev.SiclAddress = candidate.SiclAddress;

                        //Add this device to the returned list
                        list.Add(dev);

                        //Remove this device from the list of found devices.
                        match = candidate;
                        break;
                    }
                }

                if (match == null)
                {
                    //This configured instrument did not match any of the found devices on this interface
                    var dev = (ModelDeviceUsbRemote)instrument.Clone();
                    dev.Failed = true;
                    // With no live device to copy from, the addresses are rebuilt from the
                    // configured properties so the entry still has usable names.
                    dev.VisaName = dev.BuildVisaAddress();
                    dev.SiclAddress = dev.BuildSiclAddress();
                    list.Add(dev);
                }
                else
                {
                    // Removal is deferred until after the inner loop, so the list being enumerated
                    // is not changed during enumeration.
                    foundList.Remove(match);
                }

            }

            //Now add all the data for the devices that are left in the foundList
            foreach (var device in foundList)
            {
                // Devices left over are new. They are attached to the repository interface passed
                // in, not to the clone, so they carry its PersistentId, AgentName and Parent.
                device.ParentId = interfaceElement.PersistentId;
                device.AgentName = interfaceElement.AgentName;
                device.Parent = interfaceElement;
                mLogger.LogInformation(string.Format("{0}: {1} is new", "RemoteUsb.FindAndUpdateDevices", device));
                list.Add(device);
            }
        }

        #endregion

        #region IIoAgent

        public string AgentName
        {
            get { return GetAgentId(); }
        }

        public string VisaIntfaceType
        {
            get { return GetVisaIntfTypeString(); }
        }

        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            var visaIntftype = raw.GetString("Interface");
            // Upper-casing makes the "USB" test below case-insensitive, so "usb1" and "USB1" are
            // both accepted.
            var visaName = raw.GetString("VisaName").ToUpper();
            var agentName = raw.GetString("AgentName");
            // A record with no agent name is treated as belonging to this agent.
            if (agentName == string.Empty) agentName = AgentId;

            var rval = false;
            var type = raw.GetString("RecordType");

            // An interface record is accepted only when it belongs to this agent and its VisaName
            // contains "USB"; for example, a record with VisaName "TCPIP0" is rejected.
            if (agentName == AgentId)
            {
                if (visaName.Contains("USB"))
                    rval = true;
            }

            return rval;
        }

        public bool CanReconstitute(DeviceDataRecord raw)
        {
            var visaIntftype = raw.GetString("Interface");
            var visaAddr = raw.GetString("VisaAddress").ToUpper();
            var siclAddr = raw.GetString("SiclAddress");
            var agentName = raw.GetString("AgentName");
            if (agentName == string.Empty) agentName = AgentId;

            var rval = false;
            var type = raw.GetString("RecordType");
            // Instrument records need all of the following: this agent, a VISA address containing
            // "USB" but not "VISAINTFRSRC", and a SICL address containing "[". For example, a SICL
            // address without a bracket is rejected even when its VISA address qualifies.
            if (type == "Instrument")
            {
                if ((agentName == GetAgentId() && visaAddr.Contains("USB")) && !visaAddr.Contains("VISAINTFRSRC") && siclAddr.Contains("["))
                {
                    rval = true;
                }
            }
            else
            {
                // Any other record type is accepted only when its Interface value equals
                // GetTulipDriverName(), which returns null.
                if (agentName == AgentId && visaIntftype == GetTulipDriverName())
                {
                    //Identify Tulip/VISA devices belonging to this agent
                    rval = true;
                }
            }
            return rval;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null) return null;
            if (!CanReconstitute(raw)) return null;

            var intfc = new ModelInterfaceUsbRemote();
            // Common properties are read first; the keys below are the ones
            // CreateInterfaceRepresentation writes for this interface type.
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);

            if (String.IsNullOrEmpty(raw.GetString("AgentName")))
            {
                intfc.AgentName = AgentId;
            }

            intfc.Hostname = raw.GetString("Hostname");
            intfc.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            intfc.LocalLANName = raw.GetString("LocalLANName");
            intfc.LANName = raw.GetString("LANName");
            intfc.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");
            // A freshly loaded interface matches its stored record, so it starts out not dirty.
            intfc.Dirty = false;

            return intfc;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // Records rejected by CanReconstitute give null, and callers must handle that.
            if (!CanReconstitute(raw)) return null;

            var device = new ModelDeviceUsbRemote();
            ExtractCommonDevicePropertiesFromNVPairs(raw, device);

            //If the agent name is missing, set it to this agent.
            if (string.IsNullOrEmpty(raw.GetString("AgentName")))
            {
                device.AgentName = AgentId;
            }

            // The PersistentId is taken from the record only when the common extraction left it
            // null.
            if (device.PersistentId == null)
                device.PersistentId = raw.GetString("PersistentId");
            return device; //the ModelDevice, which is currently the simplest case
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null) return null;

            // The record is keyed by the interface's own PersistentId, whereas device records are
            // keyed by ParentId.
            var rval = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, rval);
                // AgentName is always written as this agent's id, whatever the model object holds,
                // so a later load passes the agent check in CanReconstitute.
                rval.AddProperty("AgentName", AgentId);
                rval.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            var intf = intfc as ModelInterfaceUsbRemote;
            if (intf != null)
            {
                // These keys must stay in step with the ones read in ReconstituteInterface, or the
                // values will not round-trip.
                rval.AddProperty("Hostname", intf.Hostname);
                rval.AddProperty("RemoteSiclIntf", intf.RemoteSiclIntf);
                rval.AddProperty("LocalLANName", intf.LocalLANName);
                rval.AddProperty("LANName", intf.LANName);
                rval.AddProperty("TcpipInterfaceId", intf.TcpipInterfaceId);
            }

            return rval;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null) return null;

            // A device that is not a ModelDeviceUsbRemote still gets a record keyed by its
            // ParentId, but with no properties added.
            var rval = new DeviceDataRecord(device.ParentId);

            var dev = device as ModelDeviceUsbRemote;
            if (dev != null)
            {
                // Add the common device attributes to the NVPairs collection
                AddCommonDevicePropertiesAsNVPairs(device, rval);
                // Add the non-common device attributes to the NVPairs collection
                rval.AddProperty("AgentName", AgentId);
            }

            return rval;
        }

        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            // This always returns an empty array, so the agent adds no interfaces during automatic
            // configuration.
            var intfclist = new List<ModelInterface>();
            return intfclist.ToArray();
        }

        /// <summary>
        /// Returns remote USB interfaces that are not already configured in the provided repository
        /// </summary>
        /// <param name="model">configuration repository to compare against</param>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            var intfclist = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            // With no DLL or no repository, the method returns an empty result before
            // InitializeDll is called.
            if (hw != null && model!=null)
            {
                hw.InitializeDll();
            }
            else
            {
                return intfclist.ToArray();
            }

            var configuredInterfaceList = model.GetInterfaces();

            //For each discovered usb interface, determine if it is already present in the asset store
            foreach (var interfaceElement in hw.GetAvailableInterfaces())
            {
                // An interface counts as known when a configured remote USB interface has the same
                // AgentName and IsEquivalent accepts it; only unknown ones are returned.
                var candidateInterface = interfaceElement as ModelInterfaceUsbRemote;
                var knownInterface = false;

                //Search the configured interfaces for this one and any others
                //that look like it
                foreach (var configuredIntfc in configuredInterfaceList)
                {
                    var configuredInterface = configuredIntfc as ModelInterfaceUsbRemote;
                    if (configuredInterface != null && configuredInterface.AgentName == candidateInterface.AgentName &&
                        configuredInterface.IsEquivalent(candidateInterface))
                    {
                        knownInterface = true;
                        break;
                    }
                }
                if (!knownInterface)
                {
                    intfclist.Add(interfaceElement);
                }
            }

            return intfclist.ToArray();
        }

        #endregion

        #region IVerifyStrategy

        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {

            // Starting from Verified true and Failed true means the element is reported as not
            // present unless the configuration DLL is found and VerifyElement clears Failed.
            var device = element.Clone();
            device.Verified = true;
            device.Failed = true;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(device);
                hw.UninitializeDll();
            }

            //If the config api didn't find the module, no sense in going any further.
            if (device.Failed)
            {
                mLogger.LogInformation(string.Format("{0}: {1} is not present.", "RemoteUsb.DoVerify", device.VisaName));
            }
            else if (device is ModelInterfaceUsbRemote)
            {
                //Nothing further to do at this stage

            }
            else if (device is ModelDeviceUsbRemote)
            {
                var _device = device as ModelDeviceUsbRemote;

                ModelInterfaceUsbRemote interfaceUsbRemote = null;
                // The parent is looked up from the original element in the repository, because the
                // clone may not be linked to it.
                var parent = element.GetParent(model);
                if (parent != null)
                {
                    interfaceUsbRemote = parent as ModelInterfaceUsbRemote;
                }
                if (interfaceUsbRemote != null)
                {
                    // The parent's LANName is stored as the last known parent SICL interface id.
                    _device.LastKnownParentVisaName = interfaceUsbRemote.VisaName;
                    _device.LastKnownParentSiclInterfaceId = interfaceUsbRemote.LANName;

                    //If there are already attributes for this device, no reason to update them or challenge the instrument again.
                    bool doUpdateAttributes = true;
                    // If the repository already holds this device with a firmware revision and it
                    // is not failed, its identity is copied and the instrument is not queried
                    // again.
                    var existingDevice = (ModelDevice)model.FindByVisaName(_device.VisaName);
                    if (existingDevice != null && !string.IsNullOrEmpty(existingDevice.FirmwareRevision) && !existingDevice.Failed)
                    {
                        doUpdateAttributes = false;
                        _device.Failed = false;
                        _device.Manufacturer = existingDevice.Manufacturer;
                        _device.ModelNumber = existingDevice.ModelNumber;
                        _device.SerialNumber = existingDevice.SerialNumber;
                        _device.FirmwareRevision = existingDevice.FirmwareRevision;
                        _device.FailedReason = string.Empty;
                        _device.WarningReason = string.Empty;
                        _device.Warning = false;
                    }

                    if (doUpdateAttributes)
                    {
                        //Attempt to update the necessary attributes from the instrument.
                        var deviceData = new DeviceIdentifyingData();
                        // The synchronous path blocks until the VISA open and read finish; the
                        // other path stops waiting after AsynchronousIoTimeoutMilliseconds.
                        if (SynchronousIoMode)
                        {
                            //LAN Instruments can be very slow to respond. (2000 milliseconds configured time is typical).
                            GetDeviceAttributes(_device.VisaName, deviceData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(_device.VisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                        }

                        // Manufacturer / ModelNumber / SerialNumber / FirmwareRevision
                        if (!string.IsNullOrEmpty(deviceData.Manufacturer))
                            _device.Manufacturer = deviceData.Manufacturer;
                        if (!string.IsNullOrEmpty(deviceData.ModelNumber))
                            _device.ModelNumber = deviceData.ModelNumber;
                        // An existing serial number is kept; the one read from the instrument is
                        // used only when none is set.
                        if (string.IsNullOrEmpty(_device.SerialNumber)) // don't overwrite serialNumber
                            _device.SerialNumber = deviceData.SerialNumber;
                        if (!string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            _device.FirmwareRevision = deviceData.FirmwareRevision;

                        _device.FailedReason = deviceData.FailedReason;
                        _device.WarningReason = deviceData.WarningReason;
                        // Failed and Warning are derived only from the reason strings. For
                        // example, a timeout sets only WarningReason, so the device ends up with
                        // Warning true and Failed decided by whatever FailedReason holds.
                        _device.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        _device.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);
                    }
                }
                else
                {
                    // A device whose parent is missing or is not a remote USB interface cannot be
                    // placed, so it is marked failed without any I/O.
                    _device.Failed = true;
                    _device.FailedReason = "No parent interface was found for this device.";
                }
            }
            //Untested Device or other implementation of IDevice
            else
            {
                // This branch runs only when VerifyElement cleared Failed on an element that is
                // neither a remote USB interface nor a remote USB device; it records a reason and
                // logs it.
                device.FailedReason = "This is not a valid element for this agent.";
                mLogger.LogError(device.FailedReason);
            }
            return device;
        }

        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // The worker fills the shared deviceData; an interrupt is turned into a FailedReason
            // instead of escaping the thread.
            var t = new Thread(() =>
            {
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    mLogger.LogError(string.Format("ThreadInterruptException while processing {0}", visaAddress));
                }
            });

            const string caller = "RemoteUsb.GetDeviceAttributesTimed";
            var sw = new Stopwatch();
            sw.Restart();
            // As a background thread, a worker still blocked in VISA I/O does not keep the process
            // alive.
            t.IsBackground = true;
            t.Start();
            // Join waits at most timeoutMs (10000 by default). On timeout the method sets a
            // warning and returns without waiting for the worker to finish.
            if (!t.Join(timeoutMs))
            {

                deviceData.WarningReason = "Timeout while getting device attributes";
                mLogger.LogError(string.Format("Timeout while getting device attributes of {0}", visaAddress));
            }
            sw.Stop();
            // The IDN string is logged only when FailedReason is exactly empty; otherwise the
            // failure is logged, and any warning is logged in addition.
            if (deviceData.FailedReason == String.Empty)
            {
                mLogger.LogInformation(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}", caller, sw.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
            }
            else
            {
                mLogger.LogInformation(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}", caller, sw.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
            }

            if (deviceData.WarningReason != String.Empty)
            {
                mLogger.LogInformation(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}", caller, sw.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }
        }

        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            const string caller = "RemoteUsb.GetDeviceAttributes";

            //Open the instrument and read its ID string, then close it
            try
            {
                // The order is: get a client, open the default resource manager, open the
                // instrument, set its timeout, read the IDN, then close the instrument, close the
                // manager and return the client. The nested finally blocks run these releases in
                // reverse.
                var remoteClientFactory = this.mServiceProvider.GetService<IIORemoteClientFactory>();
                IIORemoteClient instrIo = remoteClientFactory.GetRemoteKeysightVisaClient();
                try
                {
                if (instrIo != null)
                {
                    instrIo.SetUseKeysightVisa(true);

                    // VISA status codes below zero are errors, so the start value counts as a
                    // failure until ViOpenDefaultRM overwrites it.
                    int status = Native.VisaConstants.VI_ERROR_IO;
                    int vRm;
                    status = instrIo.ViOpenDefaultRM(out vRm);
                    try
                    {
                    if (status >= 0)
                    {
                        int vInstr;
                        status = instrIo.ViOpen(vRm, visaAddress, 0, 0, out vInstr);
                        if (status >= 0)
                        {
                            const int ATTR_TMO_VALUE = 0x3FFF001A;
                            // The session timeout is set to 2000 (VISA timeouts are in
                            // milliseconds) before the IDN query, so a silent instrument fails the
                            // read instead of blocking indefinitely.
                            instrIo.ViSetAttribute(vInstr, ATTR_TMO_VALUE, 2000);

                            try
                            {
                                deviceData.ReadAndParseIdnStringData(instrIo, vInstr, visaAddress, false,
                                    0, (StringBuilder)null);
                            }
                            finally
                            {
                                // The instrument session is closed even when reading or parsing
                                // the IDN throws.
                                instrIo.ViClose(vInstr);
                            }

                            // A responding instrument without a firmware field gets a placeholder
                            // revision, which lets DoVerify's cached-attribute check skip the
                            // query next time.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer)
                                && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                        }
                        else
                        {
                            mLogger.LogInformation(string.Format("{0}: viOpen({1}) ERROR", caller, visaAddress));

                            deviceData.FailedReason = "viOpen failed with status " +
                                                      Native.VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " +
                                                  Native.VisaBase.StatusToString(status);
                    }

                    }
                    finally
                    {
                    //Close the VISA resource manager
                    instrIo.ViClose(vRm);
                    }
                }
                }
                finally
                {
                // The client goes back to the factory on every path once it has been obtained,
                // including when it is null.
                remoteClientFactory.UngetRemoteClient(instrIo);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from service lookup or client creation, becomes a
                // FailedReason, so this method never throws to DoVerify.
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", caller, e);
            }
        }

        #endregion

        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {

            var l = new List<string>();
            // This name is the prefix that GetManualAddParameters, ConstructElement and
            // GetEditableParameters test for, so all of them must stay in step with it.
            l.Add("Remote USB interface");
            return l;
        }

        IEnumerable<string> GetUsedVisaIds(IInstrumentRepository model, string baseInterfaceName)
        {
            // Returns the VisaName of every repository interface of the given VISA type;
            // GetManualAddParameters uses it to avoid ids already taken.
            var interfaces = model.GetInterfacesOfVisaType(baseInterfaceName);

            var rval = new List<string>();
            foreach (var intfc in interfaces)
            {
                rval.Add(intfc.VisaName);
            }
            return rval;
        }

        IEnumerable<string> GetAvailableTcpipAddresses(IInstrumentRepository model)
        {
            // Collects the VisaName of every TCPIP interface in the repository.
            var interfaces = model.GetInterfacesOfVisaType("TCPIP");

            var ids = new List<string>();
            foreach (var intfc in interfaces)
            {
                ids.Add(intfc.VisaName);
            }
            return ids;
        }

        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            const string caller = "RemoteUsb.GetManualAddParameters";
            mLogger.LogInformation(string.Format("++{0} deviceName:{1}", caller, deviceName));

            IMetaDictionary rval = new MetaDictionary();

            ModelInterfaceUsbRemote intfc = null;

            // The prefix test ignores case, so any name starting with "remote usb interface" is
            // accepted.
            if (deviceName.StartsWith("Remote USB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                var b = "USB";
                intfc = new ModelInterfaceUsbRemote();

                var used = GetUsedVisaIds(model, b);
                const int FirstLogicalUnit = 1;
                const int LastLogicalUnit = 255;
                string usbXnnn = "USB1";
                var found = false;
                // The lowest free id from USB1 to USB255 is chosen. For example, with USB1 and
                // USB2 used, the new interface gets USB3; a used name must match exactly, because
                // Contains compares whole strings.
                for (var i = FirstLogicalUnit; i <= LastLogicalUnit; i++)
                {
                    usbXnnn = String.Format("{0}{1}", b, i.ToString());
                    if (!used.Contains(usbXnnn))
                    {
                        intfc.VisaInterfaceId = usbXnnn;
                        found = true;
                        break;
                    }
                }
                // When all 255 ids are taken, an empty dictionary is returned and no interface is
                // offered.
                if (!found) return rval;

                intfc.StaticallyDefined = true;  // This is always manual
                rval = ApiRepresentationUsbRemote.MakeInterfaceParameters(this, intfc);
            }
            else
            {
                mLogger.LogInformation(string.Format("{0} deviceName:{1}, unknown device type", caller, deviceName));
            }

            return rval;
        }

        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement rval = null; //result

            var dict = parameters.ToPropertyDictionary();
            var id = dict["PersistentId"];

            if (name.StartsWith("Remote USB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                var dr = new InterfaceDataRecord(id) {Properties = dict};
                // The parameters are treated as a stored record, so the same CanReconstitute rules
                // apply, and a VisaName without "USB" gives null.
                rval = ReconstituteInterface(dr);

                var tcpipintf = dr.GetString("TcpipInterfaceId");
                // An empty or missing TcpipInterfaceId falls back to the interface with VisaName
                // "TCPIP0".
                var autoPick = tcpipintf == null || tcpipintf == "" ? "TCPIP0" : tcpipintf;
                string localLanName;
                var tempLanIntf = (ModelInterfaceTcpip)model.FindByVisaName(autoPick);
                if (tempLanIntf != null)
                {
                    localLanName = tempLanIntf.SiclInterfaceId;
                    _lanProtocol = tempLanIntf.LanProtocol;
                }
                else
                {
                    // With no matching TCPIP interface, the local LAN name defaults to "lan" and
                    // the protocol to "Automatic".
                    localLanName = "lan"; // xml name for default_lan
                    _lanProtocol = "Automatic";
                }

                var intfc = rval as ModelInterfaceUsbRemote;
                if (intfc != null)
                {
                    intfc.LocalLANName = localLanName;
                    // Builds the SICL LAN name as local[host]:remote; for example, "lan", host
                    // "host1" and remote "usb0" give "lan[host1]:usb0".
                    intfc.LANName = String.Format("{0}[{1}]:{2}", intfc.LocalLANName, intfc.Hostname, intfc.RemoteSiclIntf);
                }

            }

            // The parent is resolved from the repository only when a ParentId is present and no
            // Parent object is set yet.
            if (rval != null && rval.Parent == null && rval.ParentId.Length > 0)
            {
                rval.Parent = model.FindById(rval.ParentId);
            }

            return rval;
        }

        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            var rval = new List<string>();

            var interfaces = model.GetInterfaces().Where(e => e is ModelInterfaceUsbRemote).ToList();
            // Each editable name is the add prefix, a space and the VisaName, for example "Remote
            // USB interface USB3"; GetEditableParameters reverses this.
            var aliases  = interfaces.Select(e => string.Format("{0} {1}", "Remote USB interface", e.VisaName)).ToList();
            rval.AddRange(aliases);
            return rval;
        }

        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary rval = new MetaDictionary();
            var visaName = String.Empty;
            if (editName.StartsWith("Remote USB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                // Removing the prefix and trimming recovers the VisaName, so "Remote USB interface
                // USB3" gives "USB3" for the repository lookup.
                visaName = editName.Replace("Remote USB interface", string.Empty).Trim();
                var intf = model.FindByVisaName(visaName);
                if (intf == null) return rval;
                // The element found is cast directly, so the VisaName must belong to a remote USB
                // interface.
                rval = ApiRepresentationUsbRemote.MakeInterfaceParameters(this, (ModelInterfaceUsbRemote)intf);
            }
            return rval;
        }

        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            // Editing through this agent is not available; callers always receive
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            // Deletion is handed to the repository's default behaviour.
            return model.DefaultDeleteDevice(name);
        }

        public IEnumerable<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            var finder = mServiceProvider.GetService<IRemoteInterfaceFinder>();
            // Searches for remote servers that expose USB, using the given local SICL LAN name,
            // and reports progress through the last published callback.
            return finder.DiscoverServers(VisaInterfaceType.Usb, localSiclLanName, progressCallback);
        }

        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            progressCallback = callback;
        }

        public IEnumerable<RemoteInfo> CancelFind()
        {
            var finder = mServiceProvider.GetService<IRemoteInterfaceFinder>();
            // A new finder is resolved from the provider, so cancelling only reaches the search
            // that FindDevices started if the provider returns the same finder instance both
            // times.
            return finder.CancelFind();
        }
    }
}
