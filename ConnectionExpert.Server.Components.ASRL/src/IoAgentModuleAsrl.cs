/*
 * Manages serial COM ports and the instruments defined by hand on them. It discovers ports,
 * matches instruments against what the hardware layer reports, verifies that they are present,
 * reads their identity, and loads, saves, adds, edits and deletes them. Every hardware access goes
 * through the IConfigDll that Initialize registers under the agent id; each call fetches it again
 * and brackets its use with InitializeDll and UninitializeDll. Persisted records use the same keys
 * on the way out (Create...Representation) and back in (Reconstitute...). The manual add and edit
 * flows reuse that path: parameters built by ApiRepresentationAsrl come back through
 * ConstructElement. Instrument identity is read over a remote VISA client, on a timed worker
 * thread unless SynchronousIoMode is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.ASRL
{
    /// <summary>
    /// The serial (COM port) io-agent: the ports come from HwConfigAsrl (registry and port probe), an instrument on a port
    /// is defined by hand and identified by *IDN? over VISA.
    /// </summary>
    public class IoAgentModuleAsrl : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// These are the two manual-add kinds. Every add, edit and construct name starts with one
        /// of these prefixes, matched without regard to case. An edit name is the prefix, a space
        /// and the element's VisaName, as GetManuallyEditableDevices builds it.
        /// </summary>
        private const string InterfaceName = "Serial interface";
        private const string InstrumentName = "Serial instrument";

        /// <summary>
        /// mServices receives registrations in Initialize. mServiceProvider is where each operation
        /// later looks up the hardware layer and the remote IO client factory.
        /// </summary>
        readonly IServiceCollection mServices;
        readonly IServiceProvider mServiceProvider;
        readonly ILogger mLogger;

        public IoAgentModuleAsrl(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mServices = services;
            mLogger = loggerFactory.CreateLogger<IoAgentModuleAsrl>();

            // With SynchronousIoMode false, DoVerify identifies instruments on a worker thread and
            // stops waiting after AsynchronousIoTimeoutMilliseconds. With 10000, an instrument
            // that has not answered after 10 s yields a warning instead of holding up
            // verification.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000; // 10 seconds
        }

        /// <summary>
        /// The agent id is the key under which this agent and its HwConfigAsrl hardware layer are
        /// registered. It is also the value written as AgentName into persisted records.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentAsrl";
        }

        /// <summary>
        /// CanReconstitute accepts interface records that have an empty AgentName when their
        /// Interface field equals this driver name.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "io232i";
        }

        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.ASRL);
        }

        public bool SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        /// <summary>
        /// AgentName and AgentId both return GetAgentId(), so the
        /// GetService&lt;IConfigDll&gt;(AgentName) look-ups find the HwConfigAsrl registered in
        /// Initialize under AgentId.
        /// </summary>
        public override string AgentId => GetAgentId();
        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryLocal;

        public string AgentName => GetAgentId();
        public string VisaIntfaceType => GetVisaIntfTypeString();
        public bool EnableExportDefault => true;
        public int AutoConfigurePriority => 0;

        public override void Initialize()
        {
            // The hardware layer and this one instance are registered under each strategy
            // interface, all keyed by AgentId. Every role therefore resolves to the same object
            // with the same I/O mode settings.
            mServices.TryAddEnumerable<IConfigDll, HwConfigAsrl>(AgentId);

            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
        }

        //-------------------------------------------------------------------
        //     Discovery
        //-------------------------------------------------------------------
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            // Returns an empty list when no hardware layer is registered. Otherwise the result
            // holds, for each serial interface, a clone of it followed by its kept devices, its
            // Deleted-marked devices and its new devices.
            var list = new List<ModelElement>();
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw == null)
            {
                return list;
            }
            hw.InitializeDll();

            // A serial interface as root limits discovery to that one port. Any other root,
            // including a device, walks every interface in the model and skips the non-serial
            // ones.
            var roots = discoveryRoot is ModelInterfaceAsrl ? new[] { discoveryRoot } : model.GetInterfaces().ToArray();
            foreach (var root in roots)
            {
                var intf = root as ModelInterfaceAsrl;
                if (intf == null)
                {
                    continue;
                }
                // The clone is added to the list before its devices are examined.
                // FindAndUpdateDevices may still clear DeviceStaticallyDefined on it, and the list
                // entry shows that change because it is the same object.
                var newInterface = (ModelInterfaceAsrl)intf.Clone();
                list.Add(newInterface);
                FindAndUpdateDevices(hw, list, intf, newInterface, model);
            }

            hw.UninitializeDll();
            return list;
        }

        /// <summary>
        /// Matches the model's devices on one interface against those the hardware layer reports
        /// for it. A matched device is kept and takes the reported VisaName and SiclAddress. An
        /// unmatched one is returned marked Deleted. Reported devices that are left over are new
        /// and get this agent's name.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterfaceAsrl interfaceElement, ModelInterfaceAsrl newInterface, IInstrumentRepository model)
        {
            var devicesFound = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            foreach (var childElement in model.GetChildren(interfaceElement))
            {
                var device = childElement as ModelDeviceAsrl;
                if (device == null)
                {
                    continue;
                }
                var existingDevice = (ModelDeviceAsrl)device.Clone();
                existingDevice.Parent = interfaceElement;
                var found = devicesFound.FirstOrDefault(d => d.IsEquivalent(existingDevice));
                if (found != null)
                {
                    existingDevice.Deleted = false;
                    existingDevice.VisaName = found.VisaName;
                    existingDevice.SiclAddress = found.SiclAddress;
                    // Removing the match pairs each reported device with at most one model device.
                    // For example, with two equivalent model devices and one reported device, the
                    // first model device is kept and the second is marked Deleted.
                    devicesFound.Remove(found);
                }
                else
                {
                    // A device that is no longer reported is returned marked Deleted rather than
                    // dropped, and its interface clone loses DeviceStaticallyDefined.
                    existingDevice.Deleted = true;
                    newInterface.DeviceStaticallyDefined = false;
                }
                list.Add(existingDevice);
            }

            foreach (var device in devicesFound)
            {
                device.AgentName = AgentId;
                mLogger.LogInformation($"Asrl.DoDiscovery: {device} is new");
                list.Add(device);
            }
        }

        //-------------------------------------------------------------------
        //     Persistence
        //-------------------------------------------------------------------
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            // An interface record qualifies when AgentName is this agent, or is empty while
            // Interface holds the driver name. Its VisaName must also start with ASRL in any case;
            // for example, "asrl3" passes after ToUpper.
            var agentName = raw.GetString("AgentName");
            return (agentName == AgentId || (agentName == string.Empty && raw.GetString("Interface") == GetTulipDriverName()))
                && raw.GetString("VisaName").ToUpper().StartsWith("ASRL");
        }

        public bool CanReconstitute(DeviceDataRecord raw)
        {
            // A device record qualifies when it carries this agent's name or an empty one and a
            // VisaAddress starting with ASRL in any case. A record whose SiclAddress contains '['
            // is rejected.
            var agentName = raw.GetString("AgentName");
            return (agentName == AgentId || agentName == string.Empty)
                && raw.GetString("VisaAddress").ToUpper().StartsWith("ASRL")
                && !raw.GetString("SiclAddress").Contains("[");
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // Returns null for a record it cannot claim, and ConstructElement passes that null on.
            if (raw == null || !CanReconstitute(raw))
            {
                return null;
            }
            var element = new ModelInterfaceAsrl();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, element);
            element.AgentName = AgentId;
            // Each serial setting falls back to the new element's own default when the record
            // lacks it. The keys are the ones CreateInterfaceRepresentation writes.
            element.AsrlPortNumber = raw.GetString("AsrlPortNumber", element.AsrlPortNumber);
            element.AsrlBaudRate = raw.GetString("AsrlBaudRate", element.AsrlBaudRate);
            element.AsrlDataSize = raw.GetString("AsrlDataSize", element.AsrlDataSize);
            element.AsrlParity = raw.GetString("AsrlParity", element.AsrlParity);
            element.AsrlStopBits = raw.GetString("AsrlStopBits", element.AsrlStopBits);
            element.AsrlHWFlowControl = raw.GetString("AsrlHWFlowControl", element.AsrlHWFlowControl);
            element.AsrlSRQ = raw.GetString("AsrlSRQ", element.AsrlSRQ);
            element.DeviceStaticallyDefined = raw.GetBool("DeviceStaticallyDefined", element.DeviceStaticallyDefined);
            element.DeviceAutoIdentify = raw.GetBool("DeviceAutoIdentify", element.DeviceAutoIdentify);
            // Dirty is cleared after every assignment above, so a freshly loaded interface starts
            // clean whatever those setters did.
            element.Dirty = false;
            return element;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (raw == null || !CanReconstitute(raw))
            {
                return null;
            }
            var element = new ModelDeviceAsrl();
            ExtractCommonDevicePropertiesFromNVPairs(raw, element);
            element.AgentName = AgentId;
            // Every device reconstituted here is marked statically defined.
            element.StaticallyDefined = true;
            return element;
        }

        /// <summary>
        /// Writes the keys ReconstituteInterface reads, plus AgentName so the record passes
        /// CanReconstitute on reload. Booleans are stored through ToString as "True" or "False".
        /// Returns null for an interface that is not serial.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            var asrl = intfc as ModelInterfaceAsrl;
            if (asrl == null)
            {
                return null;
            }
            var properties = new InterfaceDataRecord(intfc.PersistentId);
            AddCommonInterfacePropertiesAsNVPairs(intfc, properties);
            properties.AddProperty("AgentName", AgentId);
            properties.AddProperty("VisaIntfType", VisaIntfaceType);
            properties.AddProperty("AsrlPortNumber", asrl.AsrlPortNumber);
            properties.AddProperty("AsrlBaudRate", asrl.AsrlBaudRate);
            properties.AddProperty("AsrlDataSize", asrl.AsrlDataSize);
            properties.AddProperty("AsrlParity", asrl.AsrlParity);
            properties.AddProperty("AsrlStopBits", asrl.AsrlStopBits);
            properties.AddProperty("AsrlHWFlowControl", asrl.AsrlHWFlowControl);
            properties.AddProperty("AsrlSRQ", asrl.AsrlSRQ);
            properties.AddProperty("DeviceStaticallyDefined", asrl.DeviceStaticallyDefined.ToString());
            properties.AddProperty("DeviceAutoIdentify", asrl.DeviceAutoIdentify.ToString());
            return properties;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (!(device is ModelDeviceAsrl))
            {
                return null;
            }
            // The device record is keyed by its parent's id, which is also how ConstructElement
            // builds the record for a new instrument.
            var repr = new DeviceDataRecord(device.ParentId);
            AddCommonDevicePropertiesAsNVPairs(device, repr);
            repr.AddProperty("AgentName", AgentId);
            return repr;
        }

        /// <summary>The COM ports the hardware layer reports that the model does not hold yet.</summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            // Offers only the COM ports the hardware layer reports that are not equivalent to a
            // serial interface already in the model. For example, if the hardware reports COM1 and
            // COM3 and the model holds COM1, the result is COM3 tagged with this agent's name.
            var found = new List<ModelInterface>();
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw == null || model == null)
            {
                return found;
            }
            hw.InitializeDll();
            var configured = model.GetInterfaces().OfType<ModelInterfaceAsrl>().ToList();
            foreach (var intfc in hw.GetAvailableInterfaces())
            {
                if (!configured.Any(c => c.IsEquivalent(intfc)))
                {
                    intfc.AgentName = AgentId;
                    found.Add(intfc);
                }
            }
            hw.UninitializeDll();
            return found;
        }

        //-------------------------------------------------------------------
        //     Verify
        //-------------------------------------------------------------------
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            // The clone starts out both verified and failed. It stays failed when no hardware
            // layer is registered or when VerifyElement does not clear Failed.
            var el = element.Clone();
            el.Verified = true;
            el.Failed = true;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(el);
                hw.UninitializeDll();
            }

            var device = el as ModelDeviceAsrl;
            if (el.Failed)
            {
                // Only a device gets the default missing-port reason, and only when VerifyElement
                // left no reason of its own.
                if (device != null && string.IsNullOrEmpty(el.FailedReason))
                {
                    el.FailedReason = "The serial port of this instrument is not present.";
                }
                mLogger.LogInformation($"Asrl.DoVerify: {el.VisaName} is not present.");
            }
            else if (device != null)
            {
                // The parent is taken from the model first, with the element's own Parent as
                // fallback. A device without a serial parent fails at once.
                var intf = (model.GetParent(element) ?? device.Parent) as ModelInterfaceAsrl;
                if (intf == null)
                {
                    device.Failed = true;
                    device.FailedReason = "No parent interface was found for this device.";
                    return el;
                }
                device.LastKnownParentVisaName = intf.VisaName;
                device.LastKnownParentSiclInterfaceId = intf.SiclInterfaceId;
                // Identification runs only for devices with AutoIdentify set. Synchronous mode
                // blocks for the whole exchange; otherwise the wait is capped by
                // AsynchronousIoTimeoutMilliseconds.
                if (device.AutoIdentify)
                {
                    var data = new DeviceIdentifyingData();
                    if (SynchronousIoMode)
                    {
                        GetDeviceAttributes(device.VisaName, data);
                    }
                    else
                    {
                        GetDeviceAttributesTimed(device.VisaName, data, AsynchronousIoTimeoutMilliseconds);
                    }
                    // Any failure or warning text sets the matching flag. Identity fields are
                    // copied only when both texts are empty, so a timed-out or failed query leaves
                    // the clone's earlier Manufacturer, ModelNumber and so on in place.
                    device.Failed = !string.IsNullOrEmpty(data.FailedReason);
                    device.Warning = !string.IsNullOrEmpty(data.WarningReason);
                    device.FailedReason = data.FailedReason;
                    device.WarningReason = data.WarningReason;
                    if (!device.Failed && !device.Warning)
                    {
                        device.Manufacturer = data.Manufacturer;
                        device.ModelNumber = data.ModelNumber;
                        device.SerialNumber = data.SerialNumber;
                        device.FirmwareRevision = data.FirmwareRevision;
                    }
                }
            }
            return el;
        }

        /// <summary>
        /// Runs GetDeviceAttributes on a background thread and waits at most timeoutMs. On timeout
        /// only WarningReason is set and the thread is left running; as a background thread it does
        /// not keep the process alive.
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
            var sw = Stopwatch.StartNew();
            attrThread.IsBackground = true;
            attrThread.Start();
            // Join returns false when the time runs out, for example with timeoutMs 10000 and an
            // instrument that answers after 12 s.
            if (!attrThread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
            }
            mLogger.LogInformation($"{sw.ElapsedMilliseconds} milliseconds: {visaAddress} IDN = {deviceData.IdnString} {deviceData.FailedReason} {deviceData.WarningReason}");
        }

        /// <summary>
        /// Opens the VISA resource manager and then the instrument through a remote IO client. It
        /// sets a 2000 ms I/O timeout and lets DeviceIdentifyingData read and parse the identity
        /// string. Every outcome, including an exception, is reported through deviceData rather
        /// than thrown.
        /// </summary>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                var vdef = mServiceProvider.GetService<IIORemoteClientFactory>();
                var rio = vdef.GetRemoteKeysightVisaClient();
                if (rio == null)
                {
                    deviceData.FailedReason = "No IO client is available.";
                    return;
                }
                rio.SetUseKeysightVisa(true);
                int rmSession;
                var status = rio.ViOpenDefaultRM(out rmSession);
                // VISA warnings are positive, and errors have the high bit set, so they are
                // negative as an int. The test >= VI_SUCCESS therefore accepts
                // success-with-warning codes and rejects codes such as VI_ERROR_TMO.
                if (status >= VisaConstants.VI_SUCCESS)
                {
                    int sessionDevice;
                    status = rio.ViOpen(rmSession, visaAddress, VisaConstants.VI_NULL, VisaConstants.VI_NULL, out sessionDevice);
                    if (status >= VisaConstants.VI_SUCCESS)
                    {
                        rio.ViSetAttribute(sessionDevice, VisaConstants.VI_ATTR_TMO_VALUE, 2000);
                        deviceData.ReadAndParseIdnStringData(rio, sessionDevice, visaAddress);
                        // The instrument session is closed before the resource-manager session
                        // that opened it.
                        rio.ViClose(sessionDevice);
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                    }
                    rio.ViClose(rmSession);
                }
                else
                {
                    deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                }
                // The client is handed back to the factory on both the opened and the failed
                // paths, as long as nothing threw.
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
            // These names have nothing after the prefix. GetManualAddParameters also accepts an
            // instrument name followed by a port's VisaName.
            return new List<string> { InterfaceName, InstrumentName };
        }

        /// <summary>
        /// "Serial interface": a new COM port with the first free ASRL number; "Serial instrument [ASRLn]": an instrument on
        /// the named serial interface (or the first one without an instrument).
        /// </summary>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            IMetaDictionary ret = new MetaDictionary();
            var interfaces = model.GetInterfaces().OfType<ModelInterfaceAsrl>().ToList();
            if (deviceName.StartsWith(InterfaceName, StringComparison.InvariantCultureIgnoreCase))
            {
                var used = model.GetInterfacesOfVisaType(VisaInterfaceType.ASRL).Select(e => e.VisaName).ToList();
                // Picks the lowest port from 1 to 255 that is neither "ASRL"+n as an ASRL
                // interface's VisaName nor a serial interface's AsrlPortNumber. For example, with
                // ASRL1 and port 2 in use, the result is port 3. When all ports are taken, the
                // result is an empty dictionary.
                for (var port = 1; port <= 255; port++)
                {
                    if (!used.Contains("ASRL" + port) && !interfaces.Any(i => i.AsrlPortNumber == port.ToString()))
                    {
                        // The port element itself comes from HwConfigAsrl and is marked statically
                        // defined.
                        var elem = HwConfigAsrl.GetWindowsComPort(mLogger, port.ToString());
                        elem.StaticallyDefined = true;
                        return ApiRepresentationAsrl.MakeInterfaceParameters(this, elem);
                    }
                }
            }
            else if (deviceName.StartsWith(InstrumentName, StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, "Serial instrument ASRL2" gives parentName "ASRL2", which is
                // matched against interface VisaNames ignoring case. With no name, the first
                // serial interface without children is used. When nothing matches, the result
                // stays empty.
                var parentName = deviceName.Substring(InstrumentName.Length).Trim();
                var parent = parentName.Length > 0
                    ? interfaces.FirstOrDefault(i => string.Equals(i.VisaName, parentName, StringComparison.InvariantCultureIgnoreCase))
                    : interfaces.FirstOrDefault(i => !model.GetChildren(i).Any());
                if (parent != null)
                {
                    var device = new ModelDeviceAsrl { Parent = parent, ParentId = parent.PersistentId, StaticallyDefined = true };
                    device.VisaName = device.BuildVisaAddress();
                    device.SiclAddress = device.BuildSiclAddress();
                    // The instrument's editor shows and sends its port's settings (VisaName, Name, LU, ...) with it.
                    ret = ApiRepresentationAsrl.MakeInterfaceParameters(this, parent);
                    // Device values overwrite interface values of the same name, so
                    // DeviceIdentifier ends up as the device's VisaName.
                    foreach (var pair in ApiRepresentationAsrl.MakeDeviceParameters(this, device))
                    {
                        ret[pair.Key] = pair.Value;
                    }
                }
            }
            else
            {
                mLogger.LogInformation($"Asrl.GetManualAddParameters: {deviceName} is an unknown device type");
            }
            return ret;
        }

        /// <summary>
        /// Turns add or edit parameters back into a model element by copying them into a data
        /// record and running the same reconstitution used when loading. Returns null for an
        /// unknown name, for a record that fails CanReconstitute, or for an instrument whose
        /// ParentId names no serial interface.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            // An empty id is used when the parameters carry no PersistentId.
            var persistentId = parameters.GetString("PersistentId", string.Empty);
            if (name.StartsWith(InterfaceName, StringComparison.InvariantCultureIgnoreCase))
            {
                var repr = new InterfaceDataRecord(persistentId);
                CopyParameters(parameters, repr);
                return ReconstituteInterface(repr);
            }
            if (name.StartsWith(InstrumentName, StringComparison.InvariantCultureIgnoreCase))
            {
                var repr = new DeviceDataRecord(parameters.GetString("ParentId", string.Empty));
                CopyParameters(parameters, repr);
                var device = ReconstituteDevice(repr) as ModelDeviceAsrl;
                var parent = device == null ? null : model.FindById(device.ParentId) as ModelInterfaceAsrl;
                if (parent == null)
                {
                    return null;
                }
                // The instrument's auto-identify setting lives on its port: set it on a copy of the port.
                device.Parent = parent.Clone();
                device.AutoIdentify = repr.GetBool("DeviceAutoIdentify");
                // The addresses are rebuilt after the parent is set, replacing any VisaName and
                // SiclAddress the parameters held.
                device.VisaName = device.BuildVisaAddress();
                device.SiclAddress = device.BuildSiclAddress();
                return device;
            }
            return null;
        }

        /// <summary>
        /// Only string keys are copied, each with its value read as a string.
        /// </summary>
        private static void CopyParameters(IMetaDictionary parameters, ConfigDataRecord repr)
        {
            foreach (var key in parameters.GetDeepKeys())
            {
                var keyStr = key as string;
                if (keyStr != null)
                {
                    repr.AddProperty(keyStr, parameters.GetString(keyStr));
                }
            }
        }

        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            // For a VisaName ASRL1 the names are "Serial interface ASRL1" or "Serial instrument
            // ASRL1". GetEditableParameters strips the prefix and trims to find the element again.
            var names = model.GetInterfaces().OfType<ModelInterfaceAsrl>().Select(e => $"{InterfaceName} {e.VisaName}").ToList();
            names.AddRange(model.GetDevices().OfType<ModelDeviceAsrl>().Select(e => $"{InstrumentName} {e.VisaName}"));
            return names;
        }

        /// <summary>
        /// An unknown name, or an element that is not of the named kind, yields an empty
        /// dictionary.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary ret = new MetaDictionary();
            if (editName.StartsWith(InterfaceName, StringComparison.InvariantCultureIgnoreCase))
            {
                var element = model.FindByVisaName(editName.Substring(InterfaceName.Length).Trim()) as ModelInterfaceAsrl;
                if (element != null)
                {
                    ret = ApiRepresentationAsrl.MakeInterfaceParameters(this, element);
                }
            }
            else if (editName.StartsWith(InstrumentName, StringComparison.InvariantCultureIgnoreCase))
            {
                var element = model.FindByVisaName(editName.Substring(InstrumentName.Length).Trim()) as ModelDeviceAsrl;
                if (element != null)
                {
                    ret = ApiRepresentationAsrl.MakeDeviceParameters(this, element);
                }
            }
            return ret;
        }

        //-------------------------------------------------------------------
        //     Delete
        //-------------------------------------------------------------------
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            // Here name is an element id. Deleting a serial interface first removes its children.
            // Deleting a serial device also returns a copy of its port with
            // DeviceStaticallyDefined cleared, after whatever the repository reports as deleted.
            var list = new List<ModelElement>();
            var element = model.FindById(name);
            if (element is ModelInterfaceAsrl)
            {
                list.AddRange(model.DeleteChildren(name) ?? Enumerable.Empty<ModelElement>());
            }
            // The parent is looked up before DefaultDeleteDevice runs.
            var parent = element is ModelDeviceAsrl ? model.FindById(element.ParentId) as ModelInterfaceAsrl : null;
            list.AddRange(model.DefaultDeleteDevice(name));
            if (parent != null)
            {
                var updated = (ModelInterfaceAsrl)parent.Clone();
                updated.DeviceStaticallyDefined = false;
                list.Add(updated);
            }
            return list;
        }
    }
}
