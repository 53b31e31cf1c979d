/*
 * Implements the USB agent that the server uses to discover, verify, persist and edit USB
 * interfaces and their devices. Initialize registers one instance under one agent id for each of
 * the framework roles it fills. Discovery, auto-configuration and verification each resolve an
 * IConfigDll by that id and wrap their hardware calls in InitializeDll and UninitializeDll. They
 * hand back clones or hardware-reported objects and do not edit repository elements in place.
 * Device verification either reuses identity data already stored in the repository or opens a VISA
 * session and reads it, with retries and an optional timed background thread controlled by two
 * public properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Native;
using Connectivity.Common;
using ConnectionExpert.Framework;

namespace ConnectionExpert.ServerComponents.Usb
{
    /// <summary>
    /// One object serves as IO agent, discovery strategy, verify strategy, interface agent and
    /// manual-add handler, so any state set on it, such as SynchronousIoMode, is shared by every
    /// role.
    /// </summary>
    public class IoAgentModuleUsb : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// Registration target used by Initialize; the agent adds itself and its helper types here.
        /// </summary>
        private readonly IServiceCollection mServices;
        /// <summary>
        /// Source for the IConfigDll hardware layer and the remote VISA client factory, both
        /// resolved on every call rather than cached.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;
        readonly string _handledInterfaceTypeName = typeof(ModelInterfaceUsb).Name;
        /// <summary>
        /// Compared with the "RecordType" field when deciding whether a device record belongs to
        /// this agent.
        /// </summary>
        readonly string _handledDeviceTypeName = typeof(ModelDeviceUsb).Name;

        /// <summary>
        /// A null services or serviceProvider throws ArgumentNullException. The defaults leave
        /// verification running asynchronously with a 10000 ms cap on each attribute read.
        /// </summary>
        public IoAgentModuleUsb(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            mServiceProvider = serviceProvider;
            mServices = services;
            mLogger = loggerFactory.CreateLogger<IoAgentModuleUsb>();
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000; //10 second timeout for timed get device attributes
        }

        /// <summary>
        /// Serves as the registration key in Initialize and as the value written to and checked in
        /// the "AgentName" field of data records. AgentId and AgentName both return it.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentUsb";
        }

        /// <summary>
        /// Stored as TulipDriverName on reconstituted interfaces. It is also one of the two
        /// "Interface" values that CanReconstitute accepts.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "ioUsb488";
        }

        /// <summary>
        /// When true get device attributes is synchronous
        /// When false get device attributes is asynchronous
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// Milliseconds of timeout when using get device attributes in asynchronous mode 
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }


        #region IDiscoveryStrategy implementation

        public override string AgentId { get { return GetAgentId(); }}

        public override DiscoveryStage Stage {
            get { return KnownDiscoveryStages.DiscoveryLocal; }
        }

        /// <summary>
        /// Registers the hardware configuration type and this same instance under each of its five
        /// interfaces, all keyed by AgentId. The IConfigDll that DoDiscovery, DoVerify and
        /// GetUnconfiguredInterfaces later look up by AgentName is registered here under that same
        /// string. The TryAdd and TryRegister calls suggest that repeated calls do not add
        /// duplicates.
        /// </summary>
        public override void Initialize()
        {
            mServices.TryAddEnumerable<IConfigDll, HwConfigUsb>(AgentId);
            mServices.TryRegisterInstance(AgentId, (IIoAgent)this);
            mServices.TryRegisterInstance(AgentId, (IDiscoveryStrategy)this);
            mServices.TryRegisterInstance(AgentId, (IInterfaceAgent)this);
            mServices.TryRegisterInstance(AgentId, (IVerifyStrategy)this);
            mServices.TryRegisterInstance(AgentId, (IManuallyAdd)this);

            mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, DiscoveryBackgroudProcessUsb>(AgentName);
        }

        /// <summary>
        /// When the root is a ModelInterfaceUsb, only that interface is scanned. Otherwise every
        /// interface in the model is passed on, and InterfaceDoDiscovery ignores those that are not
        /// USB. If no IConfigDll is resolved, the result is an empty list.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            List<ModelElement> list = new List<ModelElement>();

            ModelInterfaceUsb usbInterfaceElement = discoveryRoot as ModelInterfaceUsb;
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                IEnumerable<ModelElement> interfaces = model.GetInterfaces();
                if (usbInterfaceElement == null)
                {
                    foreach (ModelElement intfc in interfaces)
                    {
                        InterfaceDoDiscovery(hw, intfc, model, list);
                    }
                }
                else
                {

                    InterfaceDoDiscovery(hw, usbInterfaceElement, model, list);
                }

                hw.UninitializeDll();
            }

            return list;
        }

        /// <summary>
        /// Adds the interface clone to the list before any of its devices. A present interface goes
        /// on to device matching. An absent interface is added with Failed set, together with a
        /// Failed clone of each repository device whose parent it is, so those devices are reported
        /// as failed and not dropped.
        /// </summary>
        void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
        {
            ModelInterfaceUsb instrumentIntf = modelInterface as ModelInterfaceUsb;
            if (instrumentIntf != null)
            {
                        ModelInterfaceUsb usbInterfaceElement = (ModelInterfaceUsb)instrumentIntf.Clone();

                        // Now we need to confirm for each interface that it is present
                        if (InterfaceIsPresent(hw, usbInterfaceElement))
                        {
                            list.Add(usbInterfaceElement);
                            FindAndUpdateDevices(hw, list, instrumentIntf, model);
                        }
                        else //not present
                        {
                            mLogger.LogInformation("{0} interface is not present.", modelInterface);
                            usbInterfaceElement.Failed = true;
                            list.Add(usbInterfaceElement);


                            foreach (ModelElement device in model.GetDevices())
                            {
                                if (device.ElementIsMyParent(usbInterfaceElement))
                                {
                                    ModelDeviceUsb copy = (ModelDeviceUsb)device.Clone();
                                    copy.Failed = true;
                                    list.Add(copy);
                                }
                            }
                        }
            }
        }

        /// <summary>
        /// Matches the interface's repository devices against the devices the hardware reports. For
        /// example, if the repository holds A and B and the hardware reports A' and C, with A'
        /// equivalent to A: a clone of A is added, B is added as Failed, and C is added as New.
        /// Removing each matched hardware device keeps it from matching a second repository device
        /// and leaves only unmatched ones for the final loop.
        /// </summary>
        void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
        {
            List<ModelDeviceUsb> repositoryDevices = (from e in model.GetChildren(interfaceElement)
                                                      where e is ModelDeviceUsb
                                                      select e.Clone() as ModelDeviceUsb).ToList();

            var AvailableDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            mLogger.LogInformation("device count={0}", AvailableDevices.Count);
            foreach (ModelDeviceUsb repositoryObject in repositoryDevices)
            {
                    ModelDevice foundMatchingDevice = null;
                    foreach (ModelDevice farobject in AvailableDevices)
                    {
                        ModelDeviceUsb candidate = farobject as ModelDeviceUsb;
                        if (candidate.IsEquivalent(repositoryObject))
                        {
                            //We found a equivalent device so we update and move it
                            //to the discovered list
                            ModelDeviceUsb deviceHardwareObject = (ModelDeviceUsb)repositoryObject.Clone();
                            // When the state is unchanged, the clone is added as it is and keeps
                            // its earlier Verified and Failed flags. Only a changed device is
                            // reset, so that it is verified again with its new addresses.
                            if (!deviceHardwareObject.IsSameState(candidate))
                            {
                                // Reset the verify bit to false
                                deviceHardwareObject.Verified = false;
                                // Also, the instrument may failed during the previous verification
                                deviceHardwareObject.Failed = false;
                                // Reset Deleted bit to false also
                                deviceHardwareObject.Deleted = false;
                                // Update the device information 
                                deviceHardwareObject.VisaName = candidate.VisaName;
                                deviceHardwareObject.SiclAddress = candidate.SiclAddress;
                            }
                            list.Add(deviceHardwareObject);
                            foundMatchingDevice = farobject;
                            break;
                        }
                    } //for loop

                    // A stored device with no hardware counterpart is reported as failed and tied
                    // to the interface being discovered through both ParentId and Parent.
                    if (foundMatchingDevice == null)
                    {
                        ModelDeviceUsb deviceCopy = (ModelDeviceUsb)repositoryObject.Clone();
                        deviceCopy.Failed = true;
                        deviceCopy.Verified = true;
                        deviceCopy.ParentId = interfaceElement.PersistentId;
                        deviceCopy.Parent = interfaceElement;
                        list.Add(deviceCopy);
                    }
                    else
                    {
                        AvailableDevices.Remove(foundMatchingDevice);
                    }
            }

            // Whatever is left was not in the repository. These hardware-reported objects
            // themselves, not clones, are flagged as new, verified and passing, and then attached
            // to the interface.
            foreach (var hwDevice in AvailableDevices)
            {
                    hwDevice.Failed = false;
                    hwDevice.New = true;
                    hwDevice.Verified = true;
                    hwDevice.ParentId = interfaceElement.PersistentId;
                    hwDevice.AgentName = interfaceElement.AgentName;
                    hwDevice.Parent = interfaceElement;
                    var usbDevice = hwDevice as ModelDeviceUsb;
                    if (null != usbDevice)
                    {
                        // A newly found USB device has its SICL address cleared before it enters
                        // the result.
                        usbDevice.ClearDeviceSiclAddress();
                    }
                    list.Add(hwDevice);
            }
        }

        /// <summary>
        /// Presence means any available interface has the same AgentName as the model interface, so
        /// no interface field other than AgentName is compared. An empty enumeration gives false.
        /// </summary>
        bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool result = false;
            // We check the USB library for present connections.  None if empty
            IEnumerable<ModelInterface> available = hw.GetAvailableInterfaces();

            foreach (var hwInterface in available)
            {
                if (modelInterface.AgentName == hwInterface.AgentName)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        #endregion

        #region IInterfaceAgent implementation

        public string AgentName { get {
            return GetAgentId();
        } }

        /// <summary>
        /// Written as "VisaIntfType" into each interface record by CreateInterfaceRepresentation.
        /// </summary>
        public string VisaIntfaceType
        {
            get { return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.USB); }
        }

        public bool EnableExportDefault
        {
            get { return false; }
        }

        public int AutoConfigurePriority
        {
            get { return 800; }
        }

        /// <summary>
        /// Both conditions must hold: the record's AgentName equals AgentId, and its Interface
        /// field equals either the driver name or "agUsb488". A record missing either field fails
        /// unless GetString returns a matching value.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            string typeName = raw.GetString("Interface");
            string agent = raw.GetString("AgentName");

            bool retval = false;
            if (agent == AgentId)
            {
                if (typeName == GetTulipDriverName() || typeName == "agUsb488")
                {
                    retval = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Accepts only records from this agent whose RecordType is the ModelDeviceUsb type name,
        /// so records written for other device types are rejected.
        /// </summary>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            string typeName = raw.GetString("RecordType");
            string agent = raw.GetString("AgentName");

            bool retval = false;
            if (agent == AgentId && typeName == _handledDeviceTypeName)
            {
                retval = true;
            }

            return retval;
        }

        /// <summary>
        /// Returns null for a null or foreign record. The new interface is marked clean because it
        /// matches what was just read from storage.
        /// </summary>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
                return null;
            if (!CanReconstitute(raw))
                return null;
            ModelInterfaceUsb mi = new ModelInterfaceUsb();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, mi);

            mi.TulipDriverName = GetTulipDriverName();

            mi.Dirty = false;

            return mi;
        }

        /// <summary>
        /// Beyond the common properties, reads the three USB identity fields that
        /// CreateDeviceRepresentation writes, so the two methods round-trip those values.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstitute(raw))
                return null;

            ModelDeviceUsb device = new ModelDeviceUsb();

            ExtractCommonDevicePropertiesFromNVPairs(raw, device);

            device.VendorId = raw.GetString("VendorId");
            device.ModelId = raw.GetString("ModelId");
            device.UsbInterfaceNumber = raw.GetString("UsbInterfaceNumber");

            return device;
        }

        /// <summary>
        /// The record is keyed by the interface's PersistentId. AgentName and VisaIntfType are
        /// added after the common properties.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
                return null;
            InterfaceDataRecord cdr = new InterfaceDataRecord(intfc.PersistentId);

            // Only handle the class we needed
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, cdr);

                cdr.AddProperty("AgentName", AgentId);
                cdr.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            return cdr;
        }

        /// <summary>
        /// The record is keyed by the device's ParentId. A device that is not a ModelDeviceUsb gets
        /// a record with none of the properties added here.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
                return null;
            DeviceDataRecord cdr = new DeviceDataRecord(device.ParentId);
            if (device is ModelDeviceUsb)
            {
                // base class common properties
                AddCommonDevicePropertiesAsNVPairs(device, cdr);

                cdr.AddProperty("AgentName", AgentId);

                var usbDev = device as ModelDeviceUsb;
                if (usbDev != null)
                {
                    cdr.AddProperty("VendorId", usbDev.VendorId);
                    cdr.AddProperty("ModelId", usbDev.ModelId);
                    cdr.AddProperty("UsbInterfaceNumber", usbDev.UsbInterfaceNumber);
                }
            }

            return cdr;
        }

        /// <summary>
        /// Each hardware interface not yet in the model gets the default ids "USB0" and "usb0" and
        /// logical unit "20". It is marked Dirty so that it is saved. Interfaces already configured
        /// are left out.
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            List<ModelInterface> retval = new List<ModelInterface>();

            foreach (ModelInterface newInterface in GetUnconfiguredInterfaces(model))
            {
                newInterface.Dirty = true;  // Mark it to be saved
                newInterface.LogicalUnit = "20";
                newInterface.VisaInterfaceId = "USB0";
                newInterface.SiclInterfaceId = "usb0";

                retval.Add(newInterface);
            }

            return retval.ToArray();
        }
        #endregion

        #region Discovery Background Process
        /// <summary>
        /// Uses the same AgentName comparison as InterfaceIsPresent. The result is empty when no
        /// IConfigDll is resolved or the model is null.
        /// </summary>
        IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            List<ModelInterface> retval = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();
                IEnumerable<ModelElement> modelInterfaces = model.GetInterfaces();
                foreach (ModelInterface hwUsbInterface in hw.GetAvailableInterfaces())
                {
                    //is this AvailableInterface configured?
                    bool configured = false;
                    foreach (var intfc in modelInterfaces)
                    {
                        // Model elements that are not ModelInterface instances are skipped by this
                        // cast and never count as configured.
                        ModelInterface configuredUsbInterface = intfc as ModelInterface;
                        if (configuredUsbInterface != null && configuredUsbInterface.AgentName == hwUsbInterface.AgentName)
                        {
                            configured = true;
                            break;
                        }
                    }
                    if (!configured) // must be unconfigured interface
                    {
                        retval.Add(hwUsbInterface);
                    }
                }
                hw.UninitializeDll();
            }
            return retval;
        }
        #endregion
        #region IVerifyStrategy implementation

        /// <summary>
        /// Starts pessimistic: the copy is marked Verified and Failed, and only hw.VerifyElement
        /// can clear Failed. If no IConfigDll is resolved, the returned copy stays failed. An
        /// interface that passes is returned as it is. A passing USB device gets the extra identity
        /// check below.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository instrumentRepository)
        {
            mLogger.LogMemoryUsage(string.Format("Before verify USB {0}", element));
            ModelElement elementCopy = element.Clone();
            elementCopy.Verified = true;
            elementCopy.Failed = true;
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(elementCopy);
                hw.UninitializeDll();
            }
            if (!elementCopy.Failed)
            {
                if (!(elementCopy is ModelInterfaceUsb))
                {
                    if (elementCopy is ModelDeviceUsb)
                    {
                        // Do extra checking if it is the ModelDeviceUsb
                        ModelDeviceUsb elementCopyUsb = elementCopy as ModelDeviceUsb;

                        // Let's do the extra checking ourself rather than through
                        // the USB488 library
                        ModelInterfaceUsb parentInterface = null;
                        // The parent is looked up with the original element, because the clone is
                        // not in the repository.
                        ModelElement parent = instrumentRepository.GetParent(element);

                        if (parent != null)
                        {
                            parentInterface = parent as ModelInterfaceUsb;
                        }

                        if (parentInterface != null)
                        {
                            bool runDeviceQuery = true; // re-query device attributes if device was not preexisting

                            // Reuses stored identity when the repository already holds a passing
                            // device at the same VISA name with a non-empty firmware revision.
                            // Stored values are copied only when the copy lacks a manufacturer or
                            // a model number.
                            ModelDevice device = (ModelDevice)instrumentRepository.FindByVisaName(elementCopyUsb.VisaName);
                            // Only check IDN if the device exists in preexisting stuff (discovery history mode) and is passing
                            if (device != null && !string.IsNullOrEmpty(device.FirmwareRevision) && !device.Failed)
                            {
                                //Didnt re-query so we use existing
                                runDeviceQuery = false;

                                elementCopyUsb.Failed = false;
                                elementCopyUsb.Warning = false;
                                elementCopyUsb.FailedReason = string.Empty;
                                elementCopyUsb.WarningReason = string.Empty;

                                if (string.IsNullOrEmpty(elementCopyUsb.Manufacturer) || string.IsNullOrEmpty(elementCopyUsb.ModelNumber))
                                {
                                    elementCopyUsb.Manufacturer = device.Manufacturer;
                                    elementCopyUsb.ModelNumber = device.ModelNumber;
                                    elementCopyUsb.SerialNumber = device.SerialNumber;
                                    elementCopyUsb.FirmwareRevision = device.FirmwareRevision;
                                }
                            }

                            if (runDeviceQuery)
                            {
                                DeviceIdentifyingData deviceData = null;

                                // The loop runs at most twice, with attempts equal to 1 and then
                                // 2. A success breaks with attempts still at the value of that
                                // try. Two failures leave attempts at 3. The log message shows
                                // attempts plus 1, the number of the next try.
                                int attempts = 1;
                                for (; attempts < 3; ++attempts)
                                {
                                    deviceData = new DeviceIdentifyingData();
                                    if (this.SynchronousIoMode)
                                    {
                                        GetUsbDeviceAttributes(elementCopyUsb.VisaName, deviceData);
                                    }
                                    else
                                    {
                                        //impose a timeout on the get device attributes
                                        GetUsbDeviceAttributesTimed(elementCopyUsb.VisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                                    }
                                    // A warning counts as a failure here. A timeout, which only
                                    // sets WarningReason, therefore causes a retry.
                                    elementCopyUsb.Failed = (!string.IsNullOrEmpty(deviceData.FailedReason) || !string.IsNullOrEmpty(deviceData.WarningReason));
                                    if (!elementCopyUsb.Failed)
                                    {
                                        break;
                                    }

                                    mLogger.LogInformation(string.Format("Get Attributes try {0} for {1}", (attempts + 1),elementCopyUsb.ToString()));
                                }
                                // A failure with VI_ERROR_IO after all attempts is not treated as a failure
                                if (attempts > 2 && deviceData.FailedReason.Contains("VI_ERROR_IO"))
                                {
                                    deviceData.FailedReason = string.Empty;
                                    elementCopyUsb.Failed = false;
                                }

                                // Only non-empty query results overwrite values that the copy
                                // already has.
                                if (deviceData.Manufacturer.Length > 0)
                                {
                                    elementCopyUsb.Manufacturer = deviceData.Manufacturer;
                                }
                                if (deviceData.ModelNumber.Length > 0)
                                {
                                    elementCopyUsb.ModelNumber = deviceData.ModelNumber;
                                }
                                if (deviceData.FirmwareRevision.Length > 0)
                                {
                                    elementCopyUsb.FirmwareRevision = deviceData.FirmwareRevision;
                                }
                                // Any warning is moved into FailedReason when no failure reason
                                // exists, and WarningReason is then cleared. A timeout therefore
                                // appears as the device's failure reason.
                                elementCopyUsb.FailedReason = deviceData.FailedReason;
                                if (elementCopyUsb.FailedReason.Length == 0 && deviceData.WarningReason.Length > 0)
                                {
                                    elementCopyUsb.FailedReason = deviceData.WarningReason;
                                }
                                elementCopyUsb.WarningReason = string.Empty;
                            }
                        }
                        else
                        {
                            // A device whose parent is missing or is not a USB interface cannot be
                            // checked and is failed.
                            elementCopyUsb.Failed = true;
                            elementCopyUsb.FailedReason = "No parent USB interface for this device was found.";
                        }
                    }
                    else
                    {
                        // Reached for element types other than the two USB model types. The reason
                        // is recorded and an error is logged.
                        elementCopy.FailedReason = "This is not a ModelInterfaceUsb or ModelDeviceUsb element.";
                        mLogger.LogError("Element is not a ModelInterfaceUsb or ModelDeviceUsb");
                    }
                }
            }

            mLogger.LogInformation(string.Format("{0} Verified = {1}, Failed = {2}", elementCopy, elementCopy.Verified, elementCopy.Failed));
            mLogger.LogMemoryUsage(string.Format("After Verify USB {0}", element));
            return elementCopy;
        }

        /// <summary>
        /// Runs GetUsbDeviceAttributes on a background thread and waits up to timeoutMs for it to
        /// finish. On a timeout only WarningReason is set and the thread is not stopped. Being a
        /// background thread, it does not keep the process alive. The stopwatch measures the whole
        /// wait, so a timeout is logged at about timeoutMs.
        /// </summary>
        private void GetUsbDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            var collectionThread = new Thread(new ThreadStart(
                delegate()
                    {
                        try
                        {
                            GetUsbDeviceAttributes(visaAddress, deviceData);
                        }
                        catch (ThreadInterruptedException te)
                        {
                            deviceData.FailedReason = "Thread interrupted while getting device attributes";
                            te.Handle(mLogger);
                        }
                    }));            
            var timer = new Stopwatch();
            timer.Restart();
            collectionThread.IsBackground = true;
            collectionThread.Start();
            if (!collectionThread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout waiting for GetUsbDeviceAttributes";
                mLogger.LogError(string.Format("Timeout while getting device attributes of {0}", visaAddress));
            }
            timer.Stop();
            //log results to bench log
            if (deviceData.FailedReason == string.Empty)
            {
                mLogger.LogInformation(string.Format(@"{0,5} milliseconds: {1} IDN = {2}", timer.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
            }
            else
            {
                mLogger.LogInformation(string.Format(@"{0,5} milliseconds: {1} failed - {2}", timer.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
            }

            if (deviceData.WarningReason != string.Empty)
            {
                mLogger.LogInformation(string.Format(@"{0,5} milliseconds: {1} warning - {2}", timer.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }                   
        }

        /// <summary>
        /// Opens the default resource manager, then a session at visaAddress with a 5-second I/O
        /// timeout. It reads the identification string and fills a missing manufacturer or model
        /// from VISA attributes. Following the VISA convention, a status below zero is an error.
        /// The rmOpen and viOpen flags record what is still open, so the catch block closes only
        /// those handles.
        /// </summary>
        private void GetUsbDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            IIORemoteClientFactory factory = null;
            IIORemoteClient remoteClient = null;
            int rm = 0;
            int vi = 0;
            bool rmOpen = false;
            bool viOpen = false;
            try
            {
                factory = mServiceProvider.GetService<IIORemoteClientFactory>();
                remoteClient = factory.GetRemoteKeysightVisaClient();                

                if (remoteClient != null)
                {
                    IVisaIo visaIo = remoteClient;
                    visaIo.SetUseKeysightVisa(true);

                    int status = VisaConstants.VI_ERROR_IO;
                    status = visaIo.ViOpenDefaultRM(out rm);
                    rmOpen = status >= 0;
                    if (status >= 0)
                    {
                        status = visaIo.ViOpen(rm, visaAddress, 0, 0, out vi);
                        if (status >= 0)
                        {
                            viOpen = true;
                            visaIo.ViSetAttribute(vi, VisaConstants.VI_ATTR_TMO_VALUE, 5000); // 5 seconds
                            deviceData.ReadAndParseIdnStringData(remoteClient, vi, visaAddress, false, 0, null);
                            // The same builder, with 256 characters of capacity, is reused for
                            // both attribute reads.
                            StringBuilder builder = new StringBuilder(256);
                            if (string.IsNullOrEmpty(deviceData.Manufacturer))
                            {
                                status = visaIo.ViGetAttribute(vi, -1073807246, ref builder); // VI_ATTR_MANF_NAME
                                if (status >= 0)
                                {
                                    deviceData.Manufacturer = builder.ToString();
                                }
                                else
                                {
                                    // A later failure reading the model name replaces this
                                    // message, because both write the same WarningReason field.
                                    deviceData.WarningReason =
                                        "viGetAttribute(VI_ATTR_MANF_NAME) failed with status " +
                                        VisaBase.StatusToString(status);
                                }
                            }
                            if (string.IsNullOrEmpty(deviceData.ModelNumber))
                            {
                                status = visaIo.ViGetAttribute(vi, -1073807241, ref builder); // VI_ATTR_MODEL_NAME
                                if (status >= 0)
                                {
                                    deviceData.ModelNumber = builder.ToString();
                                }
                                else
                                {
                                    deviceData.WarningReason =
                                        "viGetAttribute(VI_ATTR_MODEL_NAME) failed with status " +
                                        VisaBase.StatusToString(status);
                                }
                            }
                            visaIo.ViClose(vi);
                            viOpen = false;

                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) &&
                                string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                // Gives a device with a known manufacturer a non-empty firmware
                                // revision. DoVerify's check for reusing stored identity requires
                                // a non-empty revision.
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                            }
                        }
                        else
                        {
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }

                    visaIo.ViClose(rm);
                    rmOpen = false;
                }
                // On the normal path, the client is returned to the factory whether or not the
                // VISA calls succeeded.
                factory.UngetRemoteClient(remoteClient);
            }
            catch (Exception e1)
            {
                // Records the full exception text as the failure, which also makes DoVerify retry.
                // It then closes only the handles the flags mark as open and returns the client if
                // a factory was obtained.
                deviceData.FailedReason = "GetUsbDeviceAttributes() threw an exception: " + e1.ToString();
                e1.Handle(mLogger);
                if (remoteClient != null)
                {
                    IVisaIo visaIo = remoteClient;
                    if (viOpen)
                    {
                        visaIo.ViClose(vi);
                    }
                    if (rmOpen)
                    {
                        visaIo.ViClose(rm);
                    }
                }
                if (factory != null)
                {
                    factory.UngetRemoteClient(remoteClient);
                }
            }
        }
        #endregion

        #region Identify Manual Additional

        /// <summary>
        /// This agent offers no device types for manual adding, so the add-parameter dictionary
        /// below is always empty.
        /// </summary>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            return Enumerable.Empty<string>();
        }

        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            IMetaDictionary retval = new MetaDictionary();

            return retval;
        }

        /// <summary>
        /// Builds nothing new. It returns the existing model element whose id is given by the
        /// "PersistentId" entry of the parameters.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            var propertyDictionary = parameters.ToPropertyDictionary();
            var persistentId = propertyDictionary["PersistentId"];
            return model.FindById(persistentId);
        }

        /// <summary>
        /// Returns no names, so only names supplied by callers reach GetEditableParameters.
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            return Enumerable.Empty<string>();

        }

        /// <summary>
        /// Only names starting with "USB Interface", matched without regard to case, are handled.
        /// The prefix is removed and the rest is trimmed and used as a VISA name. For example, "USB
        /// Interface USB0" looks up "USB0". Other names, or names that match no USB interface, give
        /// an empty dictionary.
        /// </summary>
        public ConnectionExpert.Framework.IMetaDictionary GetEditableParameters(string deviceName, IInstrumentRepository model)
        {
            IMetaDictionary result = new MetaDictionary();
            string tempString = String.Empty;
            if (deviceName.StartsWith("USB Interface", StringComparison.InvariantCultureIgnoreCase))
            {
                //edit USB interface
                tempString = deviceName.Replace("USB Interface", string.Empty).Trim();
                var iFace = model.FindByVisaName(tempString) as ModelInterfaceUsb;
                if (iFace == null)
                {
                    return result;
                }

                result = ApiRepresentationUsb.MakeInterfaceParameters(this, iFace);
            }

            return result;
        }

        /// <summary>
        /// An unknown id gives an empty result. For an interface, each child device is deleted
        /// through DefaultDeleteDevice and all the returned elements are combined, but the
        /// interface itself is not passed to DefaultDeleteDevice here. Any other id is deleted
        /// directly.
        /// </summary>
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            var persistedItem = model.FindById(name);
            IEnumerable<ModelElement> retval = Enumerable.Empty<ModelElement>();
            if (persistedItem == null)
            {
                return retval;
            }
            if (persistedItem is ModelInterface)
            {
                var hdwIntf = persistedItem.As<ModelInterface>();
                var deleted = new List<ModelElement>();

                foreach (ModelElement device in model.GetChildren(hdwIntf))
                {
                    var deviceId = device.PersistentId;
                    deleted.AddRange(model.DefaultDeleteDevice(deviceId));
                }
                retval = deleted;
            }
            else
            {
                retval = model.DefaultDeleteDevice(name);
            }
            return retval;
        }
        #endregion
    }
}
