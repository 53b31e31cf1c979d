using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using LAN = ConnectionExpert.Server.Components.LAN;
using GPIB = ConnectionExpert.Server.Components.GPIB;

#pragma warning disable SA1402 // File may only contain a single class

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    /// <summary>
    /// Configures Connection Expert to allow configuration and discovery of remote VISA GPIB interfaces and the devices connected to them.
    /// </summary>
    public class IoAgentModuleGpibRemote : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IFindAvailableRemoteDevices
    {
        /// <summary>
        /// Service collection used to register services.
        /// </summary>
        private readonly IServiceCollection mServices;

        /// <summary>
        /// A service Provider used to get services.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// A logger used for logging.
        /// </summary>
        private readonly ILogger mLogger;

        /// <summary>
        /// Interface ID manager for VISA interface IDs.
        /// </summary>
        private InterfaceIdManager _visaIdManager;

        /// <summary>
        /// Interface ID manager for SICL interface IDs.
        /// </summary>
        private InterfaceIdManager _siclIdManager;

        /// <summary>
        /// A manager of unique IDs.
        /// </summary>
        private LUManager _luManager;

        /// <summary>
        /// A call back used to report remote interface discovery progress.
        /// </summary>
        private Action<RemoteInfo> progressCallback;

        /// <summary>
        /// Name of the interface type handled by this agent.
        /// </summary>
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibRemote).Name;

        /// <summary>
        /// Name of the device type handled by this agent.
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof(GPIB.ModelDeviceGpib).Name;

        /// <summary>
        /// LAN protocol of the TCPIP interface used by the remote interface.
        /// </summary>
        private string _lanProtocol = "Automatic";

        /// <summary>Initializes a new instance of the <see cref="IoAgentModuleGpibRemote" /> class.</summary>
        /// <param name="services">Services used to register.</param>
        /// <param name="serviceProvider">Services provider.</param>
        /// <param name="loggerFactory">Factory to create loggers.</param>
        public IoAgentModuleGpibRemote(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            this.mServices = services;
            this.mServiceProvider = serviceProvider;
            this.mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibRemote>();

            this.SynchronousIoMode = false;
            this.AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Get this agent ID.
        /// </summary>
        /// <returns>Agent Id string.</returns>
        public static string GetAgentId()
        {
            return "IoAgentGpibRemote";
        }

        /// <summary>
        /// Retrieve IVI driver name.
        /// </summary>
        /// <returns>IVI driver name.</returns>
        public static string GetTulipDriverName()
        {
            return "ioRemoteGpib";
        }

        /// <summary>
        /// Retrieve the type string returned by VISA for instances managed by this agent.
        /// </summary>
        /// <returns>VISA interface type string.</returns>
        public static string GetVisaIntfTypeString()
        {
            return ConnectionExpert.Framework.VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VisaInterfaceGpibRemote);
        }

        public static bool GetEnableExportDefault()
        {
            return true;
        }

        public static int GetAutoConfigPriority()
        {
            return -100;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the GPIB library should operate in Synchronous mode.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// Gets or sets the Asynchronous I/O timeout time in milliseconds.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Gets Id of this agent.
        /// </summary>
        public override string AgentId => GetAgentId();

        /// <inheritdoc/>
        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryRemote;

        /// <summary>
        /// Registers the essential IOAgent services.
        /// </summary>
        public override void Initialize()
        {
            this.mServices.TryAddEnumerable<IConfigDll, HwConfigGpibRemote>(this.AgentId);
            this.mServices.TryRegisterInstance<IIoAgent>(this.AgentId, this);
            this.mServices.TryRegisterInstance<IDiscoveryStrategy>(this.AgentId, this);
            this.mServices.TryRegisterInstance<IInterfaceAgent>(this.AgentId, this);
            this.mServices.TryRegisterInstance<IVerifyStrategy>(this.AgentId, this);
            this.mServices.TryRegisterInstance<IManuallyAdd>(this.AgentId, this);
            this.mServices.TryRegisterInstance<IFindAvailableRemoteDevices>(this.AgentId, this);
            this._luManager = this.mServiceProvider.GetService<LUManager>();
            this._visaIdManager = this.mServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
            this._siclIdManager = this.mServiceProvider.GetService<InterfaceIdManager>("SICLInterfaceIds");
        }

        /// <summary>
        /// Handle discovery of children of a particular element.
        /// </summary>
        /// <remarks>
        /// This version simply dispatches to the appropriate class based on the element type.
        /// </remarks>
        /// <param name="discoveryRoot">Element whose children we are to find.</param>
        /// <param name="model">Model to add discovered elements into.
        /// This is provided in case the agent needs to do further lookups.</param>
        /// <returns>List of discovered elements.</returns>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            List<ModelElement> list = new List<ModelElement>();
            var interfaceRoot = discoveryRoot as ModelInterfaceGpibRemote;

            if (mServiceProvider.GetService<IConfigDll>(AgentName) is IConfigDll hw)
            {
                hw.InitializeDll();
                var interfaces = model.GetInterfaces();
                if (interfaceRoot == null)
                {
                    foreach (var intfc in interfaces)
                    {
                        this.InterfaceDoDiscovery(hw, intfc, model, list);
                    }
                }
                else
                {
                    this.InterfaceDoDiscovery(hw, interfaceRoot, model, list);
                }

                hw.UninitializeDll();
            }

            return list;
        }

        /// <summary>
        /// Find devices on a GPIB VISA interface.
        /// </summary>
        /// <param name="hw">Used to get available VISA devices.</param>
        /// <param name="modelInterface">VISA interface to search for devices, as specified by VISA.</param>
        /// <param name="model">The current model.</param>
        /// <param name="list">This is where the discovery found elements should go.</param>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
        {
            var visaInterface = modelInterface as ModelInterfaceGpibRemote;
            if (visaInterface != null)
            {
                this.mLogger.LogInformation($"RemoteGpib.InterfaceDoDiscovery: finding devices on {modelInterface}.");
                var newInterface = (ModelInterfaceGpibRemote)visaInterface.Clone();
                if (string.IsNullOrEmpty(newInterface.TcpipInterfaceId) && !string.IsNullOrEmpty(newInterface.LocalLANName))
                {
                    foreach (var interfaceElement in model.All())
                    {
                        if (interfaceElement is LAN.ModelInterfaceTcpip lanInterface)
                        {
                            if (lanInterface.SiclInterfaceId == newInterface.LocalLANName)
                            {
                                newInterface.TcpipInterfaceId = lanInterface.VisaName;
                                break;
                            }
                        }
                    }
                }

                // Temporarily add interface to the list more so that checking for other interfaces on the BUS can find it.
                // This will be overwrite later.
                list.Add(newInterface);
                this.FindAndUpdateDevices(hw, list, visaInterface, model);
            }
        }

        /// <summary>
        /// Find all attached devices and compare them with the list of child devices in the repository..
        /// </summary>
        /// <param name="hw">IO library interface.</param>
        /// <param name="list">Discovered device list.</param>
        /// <param name="interfaceElement">VISA interface to search for devices, as specified by VISA.</param>
        /// <param name="model">The instrument repository model.</param>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
        {
            var childElements = new List<GPIB.ModelDeviceGpib>();
            List<ModelDevice> foundDevices;

            // Get existing children and clone them.
            // Clone them to make sure the models are never linked.
            foreach (var oldChild in model.GetChildren(interfaceElement))
            {
                if (oldChild is GPIB.ModelDeviceGpib oldChildDevice)
                {
                    var newChild = (GPIB.ModelDeviceGpib)oldChildDevice.Clone();
                    childElements.Add(newChild);
                }
            }

            if (interfaceElement.AutoDiscoverDevices)
            {
                foundDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                foundDevices = new List<ModelDevice>(childElements);
            }

            // Determine the failed devices.
            foreach (var childElement in childElements)
            {
                ModelDevice foundDevice = null;
                foreach (var candidateDevice in foundDevices)
                {
                    if (candidateDevice.IsEquivalent(childElement))
                    {
                        var newChild = (GPIB.ModelDeviceGpib)childElement.Clone();
                        newChild.Verified = false;
                        newChild.Failed = false;
                        newChild.Deleted = false;
                        newChild.VisaName = candidateDevice.VisaName;
                        newChild.SiclAddress = candidateDevice.SiclAddress;
                        list.Add(newChild);
                        foundDevice = candidateDevice;
                        break;
                    }
                }

                if (foundDevice == null)
                {
                    var newChild = (GPIB.ModelDeviceGpib)childElement.Clone();
                    newChild.Failed = true;
                    newChild.VisaName = newChild.BuildVisaAddress();
                    newChild.SiclAddress = newChild.BuildSiclAddress();
                    list.Add(newChild);
                }
                else
                {
                    foundDevices.Remove(foundDevice);
                }
            }

            // Determine the new devices.
            foreach (var foundDevice in foundDevices)
            {
                foundDevice.ParentId = interfaceElement.PersistentId;
                foundDevice.AgentName = interfaceElement.AgentName;
                foundDevice.Parent = interfaceElement;
                this.mLogger.LogInformation($"RemoteGpib.InterfaceDoDiscovery: {foundDevice} is new");
                list.Add(foundDevice);
            }
        }

        #region IAgentInterface
        /// <summary>
        /// Gets the Agent Name.
        /// </summary>
        public string AgentName => GetAgentId();

        /// <summary>
        /// Gets the VisaIntfaceType that this agent handles.
        /// </summary>
        public string VisaIntfaceType => GetVisaIntfTypeString();

        /// <summary>
        ///  Gets a value indicating whether gets a value that determines whether new instruments should be discovered by default.  Helper programs may use this to establish
        /// the initial check/uncheck state of the instrument when presenting a list of instruments to the user.
        /// </summary>
        public bool EnableExportDefault => GetEnableExportDefault();

        /// <summary>
        /// Gets the auto configurtation priority of this agent.
        /// </summary>
        public int AutoConfigurePriority => GetAutoConfigPriority();

        /// <summary>
        /// Determine if this agent is capable of handling an interface obtained from a repository.
        /// </summary>
        /// <param name="raw">Data record obtained from repository.</param>
        /// <returns><c>True</c> if this agent can handle it.</returns>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            var tulipName = raw.GetString("Interface");
            var agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                // Legacy support - no agent name.
                agentName = this.AgentId;
            }

            var found = false;
            if (agentName == this.AgentId)
            {
                if (tulipName == GetTulipDriverName() || tulipName == "agtRemoteGpib")
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Determine if this agent is capable of handling a device obtained from a repository.
        /// </summary>
        /// <param name="raw">Data record obtained from repository.</param>
        /// <returns><c>True</c> if this agent can handle it.</returns>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            var tulipName = raw.GetString("Interface");
            var visaAddress = raw.GetString("VisaAddress").ToUpper();
            var agentName = raw.GetString("AgentName");

            // remote has two conditions for success that we support here
            // 1) it has a passed in model that is clueless
            // 2) it comes out of an on disk model and has a tulip driver name to identify it as a remote gpib interface
            if (agentName == string.Empty)
            {
                // Legacy support - no agent name.
                agentName = this.AgentId;
            }

            var found = false;
            if (raw.GetString("RecordType") == "Instrument")
            {
                if (agentName == GetAgentId() && visaAddress.Contains("GPIB") && !visaAddress.Contains("VISAINTFRSRC"))
                {
                    found = true;
                }
            }
            else if (agentName == this.AgentId)
            {
                if (tulipName == GetTulipDriverName() || tulipName == "agtRemoteGpib")
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// This method will reconstitute an interface element from the configuration file.
        /// </summary>
        /// <param name="raw">Data record from the repository.</param>
        /// <returns><see cref="ModelInterface"/> of the device element.</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (!this.CanReconstitute(raw))
            {
                return null;
            }

            // We found it, build the interface object, set its properties and return it.
            var intfc = new ModelInterfaceGpibRemote();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);
            intfc.TulipDriverName = GetTulipDriverName();
            intfc.Hostname = raw.GetString("Hostname");
            intfc.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            intfc.LocalLANName = raw.GetString("LocalLANName");
            intfc.LANName = raw.GetString("LANName");
            intfc.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");

            ExtractKeysight488InterfacePropertiesFromNVPairs(raw, intfc);

            // All done.
            intfc.Dirty = false;
            return intfc;
        }

        /// <summary>
        /// This method will reconstitute a device element from the configuration file.
        /// </summary>
        /// <param name="raw">Data record from the repository.</param>
        /// <returns><see cref="ModelDevice"/> of the device element.</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!this.CanReconstitute(raw))
            {
                return null;
            }

            // We found it, build the device object, set its properties and return it.
            var device = new GPIB.ModelDeviceGpib(GetAgentId());

            ExtractCommonDevicePropertiesFromNVPairs(raw, device);

            device.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            device.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);

            if (device.PrimaryAddress == -1)
            {
                var vi = new VisaInfo(raw.GetString("VisaAddress"));
                device.PrimaryAddress = vi.GetNumericParam(0, -1);
                device.SecondaryAddress = vi.GetNumericParam(1, -1);
            }

            if (device.PersistentId == null)
            {
                device.PersistentId = raw.GetString("PersistentId");
            }

            return device;
        }

        /// <summary>
        /// Converts our model of an interface into the representation used by IOLibrary.
        /// </summary>
        /// <param name="intfc">Our internal interface representation.</param>
        /// <returns>Representation proper for use by the IO Library system.</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            var raw = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);
                raw.AddProperty("AgentName", this.AgentId);
                raw.AddProperty("VisaIntfType", this.VisaIntfaceType);
            }

            if (intfc is ModelInterfaceGpibRemote specificIntfc)
            {
                raw.AddProperty("Hostname", specificIntfc.Hostname);
                raw.AddProperty("RemoteSiclIntf", specificIntfc.RemoteSiclIntf);
                raw.AddProperty("LocalLANName", specificIntfc.LocalLANName);
                raw.AddProperty("LANName", specificIntfc.LANName);
                raw.AddProperty("TcpipInterfaceId", specificIntfc.TcpipInterfaceId);
                AddKeysight488InterfacePropertiesAsNVPairs(raw, specificIntfc);
                raw.AddProperty("SupportsIntfc", true.ToString());
            }

            return raw;
        }

        /// <summary>
        /// Converts our model of a device into the representation used by IOLibrary.
        /// </summary>
        /// <param name="device">Our internal device representation.</param>
        /// <returns>Representation proper for use by the IO Library system.</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var raw = new DeviceDataRecord(device.ParentId);

            if (device is GPIB.ModelDeviceGpib)
            {
                AddCommonDevicePropertiesAsNVPairs(device, raw);
                raw.AddProperty("AgentName", this.AgentId);
                if (device is GPIB.ModelDeviceGpib specificDevice)
                {
                    raw.AddProperty("PrimaryAddress", specificDevice.PrimaryAddress.ToString());
                    raw.AddProperty("SecondaryAddress", specificDevice.SecondaryAddress.ToString());
                }
            }

            return raw;
        }

        /// <summary>
        /// Auto configure any items we can for the servers that have not been configured already.
        /// </summary>
        /// <param name="model">Model which has been configured for already known servers, and will subsequently be configured.</param>
        /// <returns>List of interfaces that this agent configures.</returns>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            var unconfiguredInterfaces = new List<ModelInterface>();

            return unconfiguredInterfaces.ToArray();
        }

        /// <summary>
        /// Retrieves a list of interfaces previously not found in the model.
        /// </summary>
        /// <param name="model">Model which is to be configured.</param>
        /// <returns>List of unconfigured interfaces.</returns>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            var unconfiguredInterfaces = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if ((hw != null) && (model != null))
            {
                hw.InitializeDll();
            }
            else
            {
                return unconfiguredInterfaces.ToArray();
            }

            var interfaces = model.GetInterfaces();

            foreach (ModelInterface intfc in hw.GetAvailableInterfaces())
            {
                var gpibIntfc = intfc as ModelInterfaceGpibRemote;
                var gpibIntfcFound = false;
                foreach (var testIntfc in interfaces)
                {
                    var testGpibIntfc = testIntfc as ModelInterfaceGpibRemote;
                    if ((testGpibIntfc != null) &&
                        (testGpibIntfc.AgentName == gpibIntfc.AgentName))
                    {
                        if (testGpibIntfc.IsEquivalent(gpibIntfc))
                        {
                            gpibIntfcFound = true;
                            break;
                        }
                    }
                }

                if (!gpibIntfcFound)
                {
                    unconfiguredInterfaces.Add(intfc);
                }
            }

            return unconfiguredInterfaces.ToArray();
        }
        #endregion

        #region IVerifyStrategy

        /// <summary>
        /// Verify the presence of this element.
        /// </summary>
        /// <param name="element">Model element to verify.</param>
        /// <param name="model">Active instrument models, providing parents and context.</param>
        /// <returns>The verified element if element is verified; null otherwise.</returns>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            // Start by cloning the element, so we never distrub the original.
            var updatedElement = element.Clone();

            // Assume verification failed
            updatedElement.Verified = true;
            updatedElement.Failed = true;

            IConfigDll hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(updatedElement);
                hw.UninitializeDll();
            }

            if (updatedElement.Failed)
            {
                this.mLogger.LogInformation($"RemoteGpib.DoVerify: {updatedElement.VisaName} is not present.");
            }
            else if (updatedElement is ModelInterfaceGpibRemote)
            {
                // Interfaces need no further checks.
            }
            else if (updatedElement is GPIB.ModelDeviceGpib)
            {
                // We need to figure out who are the known instances of the device and set the subaddress appropriately.
                // We get the info about known devices from the config records since we want to be able to update the  static properties
                // to match the potentially changed instances.
                GPIB.ModelDeviceGpib mymodel = updatedElement as GPIB.ModelDeviceGpib;

                ModelInterfaceGpibRemote deviceParent = null;
                {
                    // Find—exactly once—the interface this device belongs to.
                    ModelElement parent = model.GetParent(element);
                    if (parent != null)
                    {
                        deviceParent = parent as ModelInterfaceGpibRemote;
                    }
                }

                if (deviceParent != null)
                {
                    mymodel.LastKnownParentVisaName = deviceParent.VisaName;
                    mymodel.LastKnownParentSiclInterfaceId = deviceParent.SiclInterfaceId;

                    // Get Device's Identification String
                    bool identifyFlag = true;

                    // Use a known instance from another non-failed instrument.
                    ModelDevice sharedInstance = (ModelDevice)model.FindByVisaName(mymodel.VisaName);
                    if (sharedInstance != null && !string.IsNullOrEmpty(sharedInstance.FirmwareRevision) && !sharedInstance.Failed)
                    {
                        identifyFlag = false;
                        mymodel.Failed = false;
                        mymodel.Manufacturer = sharedInstance.Manufacturer;
                        mymodel.ModelNumber = sharedInstance.ModelNumber;
                        mymodel.SerialNumber = sharedInstance.SerialNumber;
                        mymodel.FirmwareRevision = sharedInstance.FirmwareRevision;
                        mymodel.FailedReason = string.Empty;
                        mymodel.WarningReason = string.Empty;
                        mymodel.Warning = false;
                    }

                    if (identifyFlag && mymodel.AutoIdentify)
                    {
                        DeviceIdentifyingData deviceData = new DeviceIdentifyingData();

                        if (this.SynchronousIoMode)
                        {
                            this.GetDeviceAttributes(mymodel.VisaName, deviceData);
                        }
                        else
                        {
                            this.GetDeviceAttributesTimed(mymodel.VisaName, deviceData, this.AsynchronousIoTimeoutMilliseconds);
                        }

                        mymodel.Manufacturer = deviceData.Manufacturer;
                        mymodel.ModelNumber = deviceData.ModelNumber;
                        mymodel.SerialNumber = deviceData.SerialNumber;
                        mymodel.FirmwareRevision = deviceData.FirmwareRevision;
                        mymodel.FailedReason = deviceData.FailedReason;
                        mymodel.WarningReason = deviceData.WarningReason;
                        mymodel.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        mymodel.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);
                    }
                }
                else
                {
                    mymodel.Failed = true;
                    mymodel.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                updatedElement.FailedReason = "This is not a valid element for this agent.";
                this.mLogger.LogError(updatedElement.FailedReason);
            }

            return updatedElement;
        }

        /// <summary>
        /// Retrieves attributes from a GPIB device at a particular VISA address.
        /// </summary>
        /// <param name="visaAddress">The VISA address of the device in question.</param>
        /// <param name="deviceData">Retrieved device identifying attributes.</param>
        /// <param name="timeoutMs">A timeout in milliseconds to wait for device to respond.</param>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            string source = "RemoteGpib.GetDeviceAttributesTimed";
            Thread worker = new Thread(() =>
            {
                try
                {
                    this.GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    this.mLogger.LogError($"ThreadInterruptException while processing {visaAddress}");
                }
            });

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Restart();

            // Make it a background thread in case the interface never returns
            worker.IsBackground = true;
            worker.Start();

            if (!worker.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                this.mLogger.LogError($"Timeout while getting device attributes of {visaAddress}");
            }

            stopWatch.Stop();

            if (deviceData.FailedReason == string.Empty)
            {
                this.mLogger.LogInformation($"{source}: {stopWatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} IDN = {deviceData.IdnString}");
            }
            else
            {
                this.mLogger.LogInformation($"{source}: {stopWatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} failed - {deviceData.FailedReason}");
            }

            if (deviceData.WarningReason != string.Empty)
            {
                this.mLogger.LogInformation($"{source}: {stopWatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} warning - {deviceData.WarningReason}");
            }
        }

        /// <summary>
        /// Retrieves attributes from a GPIB device at a particular VISA address.
        /// </summary>
        /// <param name="visaAddress">The VISA address of the device in question.</param>
        /// <param name="deviceData">Retrieved device identifying attributes.</param>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                IIORemoteClientFactory ioFactory = this.mServiceProvider.GetService<IIORemoteClientFactory>();
                IIORemoteClient ioLib = ioFactory.GetRemoteKeysightVisaClient();

                if (ioLib != null)
                {
                    // The regular VISA address is opened as is; suffixes such as the 0x1 in
                    // GPIB2::1112::5025::0x1::INSTR are not needed by VISA.
                    ioLib.SetUseKeysightVisa(true);
                    int status = ConnectionExpert.Native.VisaConstants.VI_ERROR_IO;
                    int rmSession;
                    status = ioLib.ViOpenDefaultRM(out rmSession);
                    if (status >= ConnectionExpert.Native.VisaConstants.VI_SUCCESS)
                    {
                        int sessionHandle;
                        status = ioLib.ViOpen(rmSession, visaAddress, ConnectionExpert.Native.VisaConstants.VI_NULL, ConnectionExpert.Native.VisaConstants.VI_NULL, out sessionHandle);
                        if (status >= ConnectionExpert.Native.VisaConstants.VI_SUCCESS)
                        {
                            // Just set the timeout to 2 seconds
                            ioLib.ViSetAttribute(sessionHandle, ConnectionExpert.Native.VisaConstants.VI_ATTR_TMO_VALUE, 2000);
                            try
                            {
                                deviceData.ReadAndParseIdnStringData(ioLib, sessionHandle, visaAddress, false, 0, null);
                            }
                            catch (Exception ex)
                            {
                                deviceData.FailedReason = $"threw an exception: {ex}";
                            }

                            ioLib.ViClose(sessionHandle);
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                            }
                        }
                        else
                        {
                            this.mLogger.LogInformation("viOpen(" + visaAddress + ") ERROR");
                            deviceData.FailedReason = "viOpen failed with status " + ConnectionExpert.Native.VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + ConnectionExpert.Native.VisaBase.StatusToString(status);
                    }

                    ioLib.ViClose(rmSession);
                }

                ioFactory.UngetRemoteClient(ioLib);
            }
            catch (Exception ex)
            {
                deviceData.FailedReason = $"threw an exception: {ex}";
            }
        }
        #endregion

        #region IManuallyAdd

        /// <summary>
        /// Retrieves a list of names of accepted device types.
        /// </summary>
        /// <param name="model">Model which is to be manipulated.</param>
        /// <returns>List of names.</returns>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            return new List<string>(new string[] { "Remote GPIB interface" });
        }

        /// <summary>
        /// Retrieves the set of VISA and SICL interface IDs currently used.
        /// </summary>
        /// <param name="model">Instrument model.</param>
        /// <param name="baseVisaInterfaceName">VISA interface name; used to determine which set to return.</param>
        /// <param name="usedVisaIds">Used VISA interface IDs.</param>
        /// <param name="usedSiclIds">Used SICL interface IDs.</param>
        private void GetUsedVisaAndSiclIds(IInstrumentRepository model, string baseVisaInterfaceName, out List<string> usedVisaIds, out List<string> usedSiclIds)
        {
            var matchingElements = model.GetInterfacesOfVisaType(baseVisaInterfaceName);
            usedVisaIds = new List<string>();
            usedSiclIds = new List<string>();

            foreach (var e in matchingElements)
            {
                usedVisaIds.Add(e.VisaName);
                if (e is ModelInterface gi)
                {
                    if (!string.IsNullOrEmpty(gi.SiclInterfaceId))
                    {
                        usedSiclIds.Add(gi.SiclInterfaceId);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve a list of unused TCPIP addresses in the domain.
        /// </summary>
        /// <param name="model">Current data model.</param>
        /// <returns>Sequence of strings with the available physical devices.</returns>
        private IEnumerable<string> GetAvailableTcpipAddresses(IInstrumentRepository model)
        {
            var tcpipIntfcs = model.GetInterfacesOfVisaType("TCPIP");
            var theSet = new List<string>();

            foreach (ModelElement intfc in tcpipIntfcs)
            {
                theSet.Add(intfc.VisaName);
            }

            return theSet;
        }

        /// <summary>
        /// Get the parameters needed to manually add an instrument.
        /// </summary>
        /// <param name="deviceName">Element to querry.</param>
        /// <param name="model">Current data model.</param>
        /// <returns>Parameters needed to manually add an instrument that is to be added, null if unknown to this agent.</returns>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            string source = "RemoteGpib.GetManualAddParameters";
            this.mLogger.LogInformation($"++{source} deviceName:{deviceName}");

            IMetaDictionary pairs = new MetaDictionary();

            ModelInterfaceGpibRemote newInterface = null;
            if (deviceName.StartsWith("Remote GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                string visaBase = "GPIB";
                string siclBase = "gpib";
                newInterface = new ModelInterfaceGpibRemote();
                if (newInterface == null)
                {
                    return pairs;
                }

                List<string> usedSiclIds;
                List<string> usedVisaIds;
                this.GetUsedVisaAndSiclIds(model, visaBase, out usedVisaIds, out usedSiclIds);

                int testAddrStart = 1;
                int testAddrEnd = 255;
                string testVisaAddr = "GPIB1";
                string testSiclAddr = "gpib1";
                bool foundAvailableAddress = false;
                for (int testAddress = testAddrStart; testAddress <= testAddrEnd; testAddress++)
                {
                    testVisaAddr = string.Format("{0}{1}", visaBase, testAddress.ToString());
                    testSiclAddr = string.Format("{0}{1}", siclBase, testAddress.ToString());
                    if (!usedVisaIds.Contains(testVisaAddr) && !usedSiclIds.Contains(testSiclAddr))
                    {
                        newInterface.VisaInterfaceId = testVisaAddr;
                        newInterface.SiclInterfaceId = testSiclAddr;
                        foundAvailableAddress = true;
                        break;
                    }
                }

                // We didn't find a GPIB interface ID that was not used in the system.
                if (!foundAvailableAddress)
                {
                    return pairs;
                }

                newInterface.StaticallyDefined = true;

                pairs = ApiRepresentationGpibRemote.MakeInterfaceParameters(this, newInterface);
            }
            else
            {
                this.mLogger.LogInformation($"{source} deviceName:{deviceName}, unknown device type");
            }

            return pairs;
        }

        /// <summary>
        /// Constructs element directly from supplied information, without going to the model to look it up.
        /// Essentially a reconstitution operation, though the information is in a different format.
        /// </summary>
        /// <param name="name">Element to construct.</param>
        /// <param name="parameters">Parameters needed to manually add an instrument that is to be added, null if unknown to this agent.</param>
        /// <param name="model">Instrument repository to use.</param>
        /// <returns>A model element.</returns>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement element = null;

            // Using generic word pairs, fill in the class.
            var pairs = parameters.ToPropertyDictionary();

            // Get the persistent ID of the object that is being placed under.
            var persistentId = pairs["PersistentId"];

            if (name.StartsWith("Remote GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                string localSiclIntfName;

                // Put the name/value pairs in a dictionary and use our fancy routines to pull them out.
                var specificIntfc = new InterfaceDataRecord(persistentId);
                specificIntfc.Properties = pairs;
                element = this.ReconstituteInterface(specificIntfc);
                var tcpipVisaName = specificIntfc.GetString("TcpipInterfaceId");
                var tcpipVisaNameReal = (tcpipVisaName == null || tcpipVisaName == "") ? "TCPIP0" : specificIntfc.GetString("TcpipInterfaceId");
                var tcpipInterface = (LAN.ModelInterfaceTcpip)model.FindByVisaName(tcpipVisaNameReal);

                if (tcpipInterface != null)
                {
                    localSiclIntfName = tcpipInterface.SiclInterfaceId;
                    this._lanProtocol = tcpipInterface.LanProtocol;
                }
                else
                {
                    localSiclIntfName = "lan";
                    this._lanProtocol = "Automatic";
                }

                // Finally, fill in the LAN settings of the remote interface.
                var keysightIntfc = element as ModelInterfaceGpibRemote;
                if (keysightIntfc != null)
                {
                    keysightIntfc.LocalLANName = localSiclIntfName;
                    keysightIntfc.LANName = string.Format("{0}[{1}]:{2}", keysightIntfc.LocalLANName, keysightIntfc.Hostname, keysightIntfc.RemoteSiclIntf);
                    keysightIntfc.DeviceStaticallyDefined = true;
                    keysightIntfc.DeviceAutoIdentify = true;
                }
            }

            // Set the parent if we know our parent reference.
            if (element != null && element.Parent == null && element.ParentId.Length > 0)
            {
                element.Parent = model.FindById(element.ParentId);
            }

            return element;
        }
        #endregion

        #region IEditable

        /// <summary>
        /// Retrieves a list of all editable devices.
        /// </summary>
        /// <param name="model">Model which is to be manipulated.</param>
        /// <returns>List of names.</returns>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            var result = new List<string>();
            var editableNames = (from e in model.GetInterfaces().Where(e => e is ModelInterfaceGpibRemote) select string.Format("{0} {1}", "Remote GPIB interface", e.VisaName)).ToList();

            result.AddRange(editableNames);

            return result;
        }

        /// <summary>
        /// Supply a list of properties and description for the entire set of devices offered up by a particular domain.
        /// </summary>
        /// <param name="editName">Element to edit.</param>
        /// <param name="model">Current data model.</param>
        /// <returns>Parameters needed to edit an instrument that is to be edited.</returns>
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary pairs = new MetaDictionary();

            string interfaceName = string.Empty;
            if (editName.StartsWith("Remote GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                interfaceName = editName.Replace("Remote GPIB interface", string.Empty).Trim();
                var element = model.FindByVisaName(interfaceName);
                if (element == null)
                {
                    return pairs;
                }

                pairs = ApiRepresentationGpibRemote.MakeInterfaceParameters(this, (ModelInterfaceGpibRemote)element);
            }
            else
            {
                this.mLogger.LogError($"Don't know how to edit '{editName}'");
            }

            return pairs;
        }

        /// <summary>
        /// Delete the name and all its children in the model.
        /// </summary>
        /// <param name="name">Element to delete.</param>
        /// <param name="model">Model on which to act.</param>
        /// <returns>All deleted elements.</returns>
        /// <remarks>Default behavior as per the hardware configuration system.
        /// </remarks>
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            return model.DefaultDeleteDevice(name);
        }
        #endregion

        #region IFindAvailableRemoteDevices

        /// <summary>
        /// Discover the elements availabe on remote machines.
        /// </summary>
        /// <param name="scope">Search scope, use to limit the number of machines or instruments discovered.</param>
        /// <param name="localSiclLanName">SICL LAN interface name to use on remote machine.</param>
        /// <returns>Sequence of servers or remote interfaces and devices.</returns>
        public IEnumerable<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            IRemoteInterfaceFinder finder = this.mServiceProvider.GetService<IRemoteInterfaceFinder>();
            return finder.DiscoverServers(VisaInterfaceType.VisaInterfaceGpibRemote, localSiclLanName, this.progressCallback);
        }

        /// <summary>
        /// Set the lambda for remote found elements.
        /// </summary>
        /// <param name="callback">Callback for reporting progress.</param>
        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            this.progressCallback = callback;
        }

        /// <summary>
        /// Abort an ongoing discovery.
        /// </summary>
        /// <returns>
        /// At least one found remote interface to allow the UI to close nicely.
        /// </returns>
        public IEnumerable<RemoteInfo> CancelFind()
        {
            IRemoteInterfaceFinder finder = this.mServiceProvider.GetService<IRemoteInterfaceFinder>();
            return finder.CancelFind();
        }
        #endregion

        /// <summary>
        /// Gets a list of addresses currently in use by devices connected to the specified interface.
        /// </summary>
        /// <param name="thisInterface">The interface in question.</param>
        /// <param name="model">Model which we will be searching for children of the interface.</param>
        /// <returns>List of devices which are already known to the model, where the tuple is (primary, secondary).</returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, IInstrumentRepository model)
        {
            var result = new List<Tuple<int, int>>();

            return result;
        }

        private static void ExtractKeysight488InterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibRemote intfc)
        {
            intfc.Keysight488AUTOPOLL = raw.GetBool("Agilent488AUTOPOLL");
            intfc.Keysight488EOSChar = raw.GetInt("Agilent488EOSChar");
            intfc.Keysight488EOSrd = raw.GetBool("Agilent488EOSrd");
            intfc.Keysight488EOSwrt = raw.GetBool("Agilent488EOSwrt");
            intfc.Keysight488EOT = raw.GetBool("Agilent488EOT");
            intfc.Keysight488SRE = raw.GetBool("Agilent488SRE");

            int index = raw.GetLeadingInt("Agilent488PPollTime", -1);
            if (index < 0 || index >= AgentKeys.Keysight488PPollTimeRange.GetLength(0))
            {
                index = 0;
            }

            intfc.Keysight488PPollTime = AgentKeys.Keysight488PPollTimeRange[index];

            int val = raw.GetLeadingInt("Agilent488TMO", -1);
            if (val < 0 || val >= AgentKeys.Keysight488TMORange.GetLength(0))
            {
                val = 13;
            }

            intfc.Keysight488TMO = AgentKeys.Keysight488TMORange[val];

            int timingIndex = 1;
            int timingValue = raw.GetLeadingInt("Agilent488Timing", -1);
            if (timingValue > 0)
            {
                timingIndex = AgentKeys.Keysight488TimingRange.GetLength(0);
                while (timingIndex > 0)
                {
                    timingIndex--;
                    if (InterfaceDataRecord.ParseLeadingInt(AgentKeys.Keysight488TimingRange[timingIndex], 0) >= timingValue)
                    {
                        break;
                    }
                }
            }

            intfc.Keysight488Timing = AgentKeys.Keysight488TimingRange[timingIndex];
        }

        private static void AddKeysight488InterfacePropertiesAsNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibRemote specificIntfc)
        {
            raw.AddProperty("Agilent488BoardNumber", specificIntfc.Keysight488BoardNumber.ToString());
            raw.AddProperty("Agilent488AUTOPOLL", specificIntfc.Keysight488AUTOPOLL.ToString());
            raw.AddProperty("Agilent488EOSChar", specificIntfc.Keysight488EOSChar.ToString());
            raw.AddProperty("Agilent488EOSrd", specificIntfc.Keysight488EOSrd.ToString());
            raw.AddProperty("Agilent488EOSwrt", specificIntfc.Keysight488EOSwrt.ToString());
            raw.AddProperty("Agilent488EOT", specificIntfc.Keysight488EOT.ToString());
            raw.AddProperty("Agilent488PPollTime", specificIntfc.Keysight488PPollTime.ToString());
            raw.AddProperty("Agilent488SRE", specificIntfc.Keysight488SRE.ToString());
            raw.AddProperty("Agilent488Timing", specificIntfc.Keysight488Timing.ToString());
            raw.AddProperty("Agilent488TMO", specificIntfc.Keysight488TMO.ToString());
        }
    }
}
