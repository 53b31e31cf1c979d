/*
 * Acts as the agent for GPIB interfaces attached over USB and the GPIB instruments behind them,
 * answering discovery, verification, persistence, manual add and edit, deletion and announcement
 * requests under one agent id. Every hardware step resolves the config DLL by agent name and wraps
 * its use in InitializeDll and UninitializeDll, so the registration made in Initialize must
 * already exist. Discovery and verification clone repository elements and return the clones with
 * updated flags and addresses. Instrument identity is read through a remote VISA client, on a
 * worker thread bounded by a timeout unless synchronous mode is set. Model elements are turned
 * into string name/value records and back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.GPIB
{
    using RetCode = Int32;

    /// <summary>
    /// Implements several strategy interfaces at once; Initialize registers this same instance
    /// under each of them, so every lookup by the agent id reaches one object and shares its I/O
    /// mode settings.
    /// </summary>
    public class IoAgentModuleGpibUsb
         : IoAgentBase
         , IDiscoveryStrategy
         , IVerifyStrategy
         , IManuallyVerifyStrategy
         , IInterfaceAgent
         , IManuallyAdd
         , IAdvertiseMessages
    {
        /// <summary>
        /// Collection that Initialize adds the config DLL type, this instance and the background
        /// process to.
        /// </summary>
        private readonly IServiceCollection mServices;
        /// <summary>
        /// Used at call time to fetch the config DLL, the remote VISA client factory and the
        /// mitigation adapter, so each lookup sees the current registrations.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        /// <summary>
        /// Discovery engine fetched once in the constructor; DoVerify uses it to re-verify the
        /// children of an interface that failed.
        /// </summary>
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly ILogger mLogger;

        private readonly string mHandledInterfaceTypeName = typeof(ModelInterfaceGpibUsb).Name;
        /// <summary>
        /// Type name that CanReconstitute accepts as a device record type whatever agent the record
        /// names.
        /// </summary>
        private readonly string mHandledDeviceTypeName = typeof(ModelDeviceGpib).Name;

        /// <summary>
        /// Throws ArgumentNullException for a null services or serviceProvider. Starts in
        /// asynchronous mode, so identity queries run on a timed worker thread until
        /// SynchronousIoMode is set.
        /// </summary>
        public IoAgentModuleGpibUsb(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            if (services == null) { throw new ArgumentNullException("services"); }
            if (serviceProvider == null) { throw new ArgumentNullException("serviceProvider"); }

            mServices = services;
            mServiceProvider = serviceProvider;
            mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibUsb>();
            mEngine = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();

            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000; // default 10 seconds
        }

        /// <summary>
        /// Static so the id can be read without an instance; AgentId and AgentName both return this
        /// value, which makes registrations keyed by either name land under the same key.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentGpibUsb";
        }

        /// <summary>
        /// Written into every reconstituted interface; CanReconstitute also accepts one other
        /// driver literal besides this one.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "io357i";
        }

        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.visaGpib);
        }

        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Only returned through AutoConfigurePriority; nothing in this class compares it.
        /// </summary>
        public static int GetAutoConfigPriority()
        {
            return 900;
        }

        /// <summary>
        /// When true, DoVerify runs the identity query on the calling thread, limited only by the
        /// 2000 ms VISA I/O timeout set in GetDeviceAttributes, not by the worker-thread timeout.
        /// </summary>
        public bool SynchronousIoMode
        {
            get;
            set;
        }

        /// <summary>
        /// Longest DoVerify waits for the worker thread in asynchronous mode; going past it records
        /// a warning, not a failure.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds
        {
            get;
            set;
        }

        #region IIoAgent members
        public override string AgentId => GetAgentId();

        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryLocal;

        /// <summary>
        /// Registers the config DLL type and this instance under each implemented interface, all
        /// keyed by the agent id, then the background process keyed by AgentName, which returns the
        /// same id. DoDiscovery, GetUnconfiguredInterfaces and DoVerify find the config DLL only
        /// through the first registration here.
        /// </summary>
        public override void Initialize()
        {
            mServices.TryAddEnumerable<IConfigDll, HwConfigGpibUsb>(AgentId);
            mServices.TryRegisterInstance(AgentId, (IIoAgent)this);
            mServices.TryRegisterInstance(AgentId, (IDiscoveryStrategy)this);
            mServices.TryRegisterInstance(AgentId, (IInterfaceAgent)this);
            mServices.TryRegisterInstance(AgentId, (IVerifyStrategy)this);
            mServices.TryRegisterInstance(AgentId, (IManuallyVerifyStrategy)this);
            mServices.TryRegisterInstance(AgentId, (IManuallyAdd)this);
            mServices.TryRegisterInstance(AgentId, (IAdvertiseMessages)this);

            mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, BackgroundProcessGpibUsb>(AgentName);
        }

        /// <summary>
        /// A root that is not a GPIB/USB interface, null included, makes the pass cover every
        /// repository interface, and InterfaceDoDiscovery skips the ones of other types. With no
        /// config DLL registered the result is empty.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository repository)
        {
            var list = new List<ModelElement>();

            var intfc = discoveryRoot as ModelInterfaceGpibUsb;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                // One DLL session spans the whole pass, so every presence check and device scan
                // below runs inside it.
                hw.InitializeDll();
                var ifList = repository.GetInterfaces();
                if (intfc == null)
                {
                    foreach (var modelInterface in ifList)
                    {
                        InterfaceDoDiscovery(hw, modelInterface, repository, list);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, intfc, repository, list);
                }
                // Reached only when the loop completes; results collected so far are returned
                // after the session closes.
                hw.UninitializeDll();
            }

            return list;
        }

        /// <summary>
        /// Appends one interface and its devices to list; the repository's elements are only cloned
        /// here, never edited.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository repository, List<ModelElement> list)
        {
            var gpibUsbIntfc = modelInterface as ModelInterfaceGpibUsb;
            if (gpibUsbIntfc != null)
            {
                // Cloned before the presence check so the Failed flag set below lands on the copy
                // rather than on the repository element.
                var newGpibUsbIntfc = (ModelInterfaceGpibUsb)gpibUsbIntfc.Clone();
                if (InterfaceIsPresent(hw, newGpibUsbIntfc))
                {
                    list.Add(newGpibUsbIntfc);

                    // Passes the repository's original interface, not the clone, so newly found
                    // devices get the original as their Parent.
                    FindAndUpdateDevices(hw, list, gpibUsbIntfc, repository);
                }
                else
                {
                    mLogger.LogInformation($"{modelInterface} interface is not present.");
                    // An absent interface still appears in the result, flagged failed, followed by
                    // a failed clone of every repository device that belongs to it.
                    newGpibUsbIntfc.Failed = true;
                    list.Add(newGpibUsbIntfc);

                    foreach (var modelDevice in repository.GetDevices())
                    {
                        if (newGpibUsbIntfc.ElementIsMyChild(modelDevice))
                        {
                            var newDevice = (ModelDeviceGpib)modelDevice.Clone();
                            newDevice.Failed = true;
                            // No hardware reported these devices, so both address strings are
                            // rebuilt from the device's own address fields.
                            newDevice.VisaName = newDevice.BuildVisaAddress();
                            newDevice.SiclAddress = newDevice.BuildSiclAddress();
                            list.Add(newDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles the repository's GPIB devices on one interface with what the hardware
        /// reports. A current device matched by IsEquivalent is emitted as a fresh clone with
        /// Verified, Failed and Deleted cleared and the addresses taken from the hardware; an
        /// unmatched one is emitted failed; discovered devices left over are emitted as new
        /// children. Example: current A and B with discovered B' and C, where B' matches B, give
        /// failed A, updated B and new C.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository repository)
        {
            var currentDevices = new List<ModelDeviceGpib>();
            // Only ModelDeviceGpib children take part; other children of the interface are
            // ignored.
            foreach (var modelDevice in repository.GetChildren(interfaceElement))
            {
                var currentDevice = modelDevice as ModelDeviceGpib;
                if (currentDevice != null)
                {
                    var clone = (ModelDeviceGpib)currentDevice.Clone();
                    currentDevices.Add(clone);
                }
            }

            List<ModelDevice> discoveredDevices;
            // With auto-discovery off no device scan is made: the discovered list is built from
            // the same clones, so every device emitted below comes from the repository.
            if (interfaceElement.AutoDiscoverDevices)
            {
                // Copied into a new list so matches can be removed from it without touching what
                // the DLL returned.
                discoveredDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                discoveredDevices = new List<ModelDevice>(currentDevices);
            }

            foreach (var currentDevice in currentDevices)
            {
                ModelDevice instrument = null;

                foreach (var discoveredDevice in discoveredDevices)
                {
                    if (discoveredDevice.IsEquivalent(currentDevice))
                    {
                        var updatedDeviceElement = (ModelDeviceGpib)currentDevice.Clone();
                        updatedDeviceElement.Verified = false;
                        updatedDeviceElement.Failed = false;
                        updatedDeviceElement.Deleted = false;
                        updatedDeviceElement.VisaName = discoveredDevice.VisaName;
                        updatedDeviceElement.SiclAddress = discoveredDevice.SiclAddress;
                        list.Add(updatedDeviceElement);

                        instrument = discoveredDevice;
                        // Stops at the first match, so a current device pairs with at most one
                        // discovered device.
                        break;
                    }
                }

                if (instrument == null)
                {
                    var failedDeviceElement = (ModelDeviceGpib)currentDevice.Clone();
                    failedDeviceElement.Failed = true;
                    failedDeviceElement.VisaName = failedDeviceElement.BuildVisaAddress();
                    failedDeviceElement.SiclAddress = failedDeviceElement.BuildSiclAddress();
                    list.Add(failedDeviceElement);
                }
                else
                {
                    // Removing the match keeps one discovered device from pairing with two current
                    // devices and leaves only unmatched ones for the loop below.
                    discoveredDevices.Remove(instrument);
                }
            }

            // Leftovers are hardware-reported devices not in the repository; they are attached to
            // this interface in place and added without cloning.
            foreach (var hwdevice in discoveredDevices)
            {
                hwdevice.ParentId = interfaceElement.PersistentId;
                hwdevice.AgentName = interfaceElement.AgentName;
                hwdevice.Parent = interfaceElement;
                mLogger.LogInformation($"{hwdevice} is new");
                list.Add(hwdevice);
            }
        }

        /// <summary>
        /// Asks the DLL for its interface list on every call and reports presence when an entry
        /// with the same AgentName is equivalent to the given interface. An interface that is not
        /// GPIB/USB is never present. Both callers run it inside an open DLL session.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            var present = false;
            var available = hw.GetAvailableInterfaces();

            var mygpibusb = modelInterface as ModelInterfaceGpibUsb;
            if (mygpibusb == null)
            {
                return false;
            }

            foreach (var ifc in available)
            {
                if (modelInterface.AgentName == ifc.AgentName)
                {
                    var avGpibUsb = ifc as ModelInterfaceGpibUsb;
                    if (avGpibUsb != null)
                    {
                        if (avGpibUsb.IsEquivalent(mygpibusb))
                        {
                            present = true;
                            break;
                        }
                    }
                }
            }

            return present;
        }

        #endregion

        #region IInterfaceAgent members
        /// <summary>
        /// Same value as AgentId; used as the key when fetching the config DLL and registering the
        /// background process.
        /// </summary>
        public string AgentName => GetAgentId();

        public string VisaIntfaceType => GetVisaIntfTypeString();

        public bool EnableExportDefault => GetEnableExportDefault();

        public int AutoConfigurePriority => GetAutoConfigPriority();

        /// <summary>
        /// A record with an empty AgentName is treated as this agent's, and it is accepted only
        /// when its Interface value is one of the two driver names. Example: an empty AgentName
        /// with Interface io357i gives true; another agent's name gives false whatever the driver.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            var driver = raw.GetString("Interface");
            var agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            var can = false;

            if (agentName == AgentId)
            {
                if (driver == GetTulipDriverName() || driver == "ag357i")
                {
                    can = true;
                }
            }

            return can;
        }

        /// <summary>
        /// Two record forms are accepted: an Instrument record owned by this agent whose VISA
        /// address does not contain VISAINTFRSRC, checked after upper-casing so case does not
        /// matter, or a record whose type is the ModelDeviceGpib type name, whatever its agent.
        /// </summary>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            var type = raw.GetString("RecordType");
            var agentName = raw.GetString("AgentName");
            var visaAddress = raw.GetString("VisaAddress").ToUpper();

            var can = false;

            if (type == "Instrument")
            {
                if (agentName == GetAgentId())
                {
                    if (!visaAddress.Contains("VISAINTFRSRC"))
                    {
                        can = true;
                    }
                }
            }
            else if (type == mHandledDeviceTypeName)
            {
                can = true;
            }

            return can;
        }

        /// <summary>
        /// Returns null for a null or foreign record. The keys read here are the ones
        /// CreateInterfaceRepresentation writes, so the two must change together.
        /// </summary>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null || !CanReconstitute(raw))
            {
                return null;
            }

            var modelInterface = new ModelInterfaceGpibUsb();
            // Common properties are read first; the fields below then overwrite or add to them.
            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterface);
            modelInterface.TulipDriverName = GetTulipDriverName();
            modelInterface.PNPvid = raw.GetInt("PNPvid");
            modelInterface.PNPmodel = raw.GetInt("PNPmodel");
            modelInterface.PNPsn = raw.GetString("PNPsn");
            // The serial number mirrors the PnP serial, and the model number is derived from the
            // interface once the PnP fields above are filled in.
            modelInterface.SerialNumber = modelInterface.PNPsn;
            modelInterface.ModelNumber = modelInterface.GetInterfaceModelNumber();
            modelInterface.BusAddress = raw.GetInt("BusAddr");
            modelInterface.TimeoutFloorMsec = raw.GetInt("TimeoutFloorMsec");
            modelInterface.TimeoutUsbFlushMsec = raw.GetInt("TimeoutUsbFlushMsec");
            modelInterface.TimeoutWrCompleteFlushMsec = raw.GetInt("TimeoutWrCompleteFlushMsec");
            modelInterface.IoBufferSizeKb = raw.GetInt("IOBufferSizeKb");
            modelInterface.SystemController = raw.GetBool("SysCtl");

            ExtractKeysight488InterfacePropertiesFromNVPairs(raw, modelInterface);

            // Cleared last, after every assignment above, so a freshly loaded interface starts out
            // unmodified.
            modelInterface.Dirty = false;

            return modelInterface;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstitute(raw))
            {
                return null;
            }

            // Built with a placeholder agent id that ConstructElement later checks for to detect a
            // device that never got a parent.
            var gpibDevice = new ModelDeviceGpib("GpibDeviceAgentId");

            ExtractCommonDevicePropertiesFromNVPairs(raw, gpibDevice);

            // If the common extraction leaves the placeholder in place, this agent's id replaces
            // it.
            if (gpibDevice.AgentName == "GpibDeviceAgentId")
            {
                gpibDevice.AgentName = AgentId;
            }
            // A missing primary address reads as -1 and makes both addresses come from parsing the
            // VISA address string instead, where a missing parameter also yields -1. A record with
            // a primary but no secondary keeps -1 for the secondary.
            gpibDevice.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            gpibDevice.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);
            if (gpibDevice.PrimaryAddress == -1)
            {
                var visainfo = new VisaInfo(raw.GetString("VisaAddress"));
                gpibDevice.PrimaryAddress = visainfo.GetNumericParam(0, -1);
                gpibDevice.SecondaryAddress = visainfo.GetNumericParam(1, -1);
            }

            return gpibDevice;
        }

        /// <summary>
        /// Keyed by the interface's persistent id. AgentName is written as this agent's id even for
        /// an interface of another type, whose record then holds only the common properties and
        /// these two entries.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            var record = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, record);
                record.AddProperty("AgentName", AgentId);
                record.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            var gpibUsbIntfc = intfc as ModelInterfaceGpibUsb;
            if (gpibUsbIntfc != null)
            {
                // Every value is stored as a string. InterfaceSerialNumber and
                // InterfaceModelNumber are written but not read back by ReconstituteInterface,
                // which derives them again from the PnP fields.
                record.AddProperty("PNPvid", gpibUsbIntfc.PNPvid.ToString());
                record.AddProperty("PNPmodel", gpibUsbIntfc.PNPmodel.ToString());
                record.AddProperty("PNPsn", gpibUsbIntfc.PNPsn.ToString());
                record.AddProperty("InterfaceSerialNumber", gpibUsbIntfc.SerialNumber);
                record.AddProperty("InterfaceModelNumber", gpibUsbIntfc.ModelNumber);
                record.AddProperty("BusAddr", gpibUsbIntfc.BusAddress.ToString());
                record.AddProperty("TimeoutFloorMsec", gpibUsbIntfc.TimeoutFloorMsec.ToString());
                record.AddProperty("TimeoutUsbFlushMsec", gpibUsbIntfc.TimeoutUsbFlushMsec.ToString());
                record.AddProperty("TimeoutWrCompleteFlushMsec", gpibUsbIntfc.TimeoutWrCompleteFlushMsec.ToString());
                record.AddProperty("IOBufferSizeKb", gpibUsbIntfc.IoBufferSizeKb.ToString());
                record.AddProperty("SysCtl", gpibUsbIntfc.SystemController.ToString());
                record.AddProperty("InterfaceModelNumber", gpibUsbIntfc.ModelNumber);

                AddKeysight488InterfacePropertiesAsNVPairs(
                    record,
                    gpibUsbIntfc);

                record.AddProperty("SupportsIntfc", true.ToString());
            }

            return record;
        }

        /// <summary>
        /// The record is keyed by the device's ParentId, not its own id. A device that is not GPIB
        /// gets a record with no properties added. GetManualAddParameters and
        /// GetElementRepresentation reuse this to turn a device into name/value pairs.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var record = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceGpib)
            {
                AddCommonDevicePropertiesAsNVPairs(device, record);
                record.AddProperty("AgentName", AgentId);

                var gpibIntfc = device as ModelDeviceGpib;
                if (gpibIntfc != null)
                {
                    record.AddProperty("PrimaryAddress", gpibIntfc.PrimaryAddress.ToString());
                    record.AddProperty("SecondaryAddress", gpibIntfc.SecondaryAddress.ToString());
                }
            }

            return record;
        }

        /// <summary>
        /// Each interface the DLL reports that the repository lacks gets fixed logical unit and
        /// interface ids and is marked dirty; GPIB/USB ones are also marked newly configured. The
        /// interfaces are returned to the caller, not added to the repository here.
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            var newModelInterfaces = new List<ModelInterface>();

            foreach (var modelInterface in GetUnconfiguredInterfaces(model))
            {
                // Dirty is set so the caller sees the new settings as unsaved changes.
                modelInterface.Dirty = true;
                modelInterface.LogicalUnit = "7";
                modelInterface.VisaInterfaceId = "GPIB0";
                modelInterface.SiclInterfaceId = "gpib0";
                newModelInterfaces.Add(modelInterface);

                var gpibusbIntfc = modelInterface as ModelInterfaceGpibUsb;
                if (gpibusbIntfc != null)
                {
                    gpibusbIntfc.NewlyConfigured = true;

                    mLogger.LogInformation($"adding {gpibusbIntfc} (sn={gpibusbIntfc.PNPsn})");
                }
            }
            mLogger.LogInformation($"returned count = {newModelInterfaces.Count}");
            foreach (var model0 in newModelInterfaces)
            {
                mLogger.LogInformation($"interface {model0}");
            }

            return newModelInterfaces;
        }

        /// <summary>
        /// An available interface counts as configured when some repository GPIB/USB interface has
        /// the same AgentName and is equivalent to it; all others are returned. A null repository
        /// or no config DLL gives an empty array.
        /// </summary>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            var unConfigured = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();

                // Read once before the loop, so every available interface is compared against the
                // same snapshot.
                var conInterfaces = model.GetInterfaces();

                foreach (var availableIntfc in hw.GetAvailableInterfaces())
                {
                    var availableGpibUsbIntfc = availableIntfc as ModelInterfaceGpibUsb;

                    var found = false;
                    foreach (var configuredIntfc in conInterfaces)
                    {
                        var configuredGpibUsbIntfc = configuredIntfc as ModelInterfaceGpibUsb;
                        if (configuredGpibUsbIntfc != null)
                        {
                            if (configuredGpibUsbIntfc.AgentName == availableGpibUsbIntfc.AgentName &&
                                configuredGpibUsbIntfc.IsEquivalent(availableGpibUsbIntfc))
                            {
                                found = true;
                                break;
                            }

                            mLogger.LogInformation($"adding vid={availableGpibUsbIntfc.PNPvid}, model={availableGpibUsbIntfc.PNPmodel}, sn={availableGpibUsbIntfc.PNPsn}");
                        }
                    }

                    if (!found)
                    {
                        unConfigured.Add(availableIntfc);
                    }
                }

                hw.UninitializeDll();
            }

            return unConfigured.ToArray();
        }
        #endregion

        #region IVerifyStrategy members
        /// <summary>
        /// Starts from a clone marked verified and failed, so the element stays failed unless
        /// VerifyElement sets Failed to false; with no config DLL it always fails. The branches
        /// that follow depend on that outcome and on the element's type.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository repository)
        {
            var newElement = element.Clone();
            newElement.Verified = true;
            newElement.Failed = true;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(newElement);
                hw.UninitializeDll();
            }

            if (newElement.Failed)
            {
                // When an interface fails, each child not already failed is re-verified through
                // the discovery engine, so instruments behind a missing interface are checked
                // again too.
                if (newElement is ModelInterfaceGpibUsb)
                {
                    foreach (var item in repository.GetChildren(newElement))
                    {
                        if (!item.Failed)
                        {
                            mEngine.Verify(item);
                        }
                    }
                }

                // The whole repository is logged for every failed element, interface or device.
                repository.LogInstruments(mLogger);
                mLogger.LogInformation($"{newElement.VisaName} is not present. {newElement.PersistentId}");
            }
            else if (newElement is ModelInterfaceGpibUsb)
            {
                // For a present interface, hardware parameters are updated only when the stored
                // element's state differs from the verified clone, in a second DLL session.
                var oldElement = repository.Find(newElement);

                if (!oldElement.IsSameState(newElement))
                {
                    hw.InitializeDll();
                    hw.UpdateHardwareParameters(oldElement, newElement);
                    hw.UninitializeDll();
                }
            }
            else if (newElement is ModelDeviceGpib)
            {
                // The steps below decide whether the identity query can be skipped, using the
                // record saved under the same VISA name.
                var instrument = newElement as ModelDeviceGpib;

                ModelInterfaceGpibUsb modelInferface = null;
                var parent = repository.GetParent(element);
                if (parent != null)
                {
                    modelInferface = parent as ModelInterfaceGpibUsb;
                }

                if (modelInferface != null)
                {
                    // The parent's names are recorded whenever a GPIB/USB parent exists, whether
                    // or not the query later runs.
                    instrument.LastKnownParentVisaName = modelInferface.VisaName;
                    instrument.LastKnownParentSiclInterfaceId = modelInferface.SiclInterfaceId;
                    var verify = true;
                    var savedRecord = (ModelDevice)repository.FindByVisaName(instrument.VisaName);
                    var savedGpibRecord = savedRecord as ModelDeviceGpib;
                    // A saved record that is not failed and has a firmware revision lets the query
                    // be skipped. If it holds the unknown-manufacturer placeholder, skipping also
                    // needs its IdnFailCount above 1, copies the saved identity and turns
                    // AutoIdentify off, so later verifies, manual ones included, do not query
                    // either. Example: a saved count of 1 still queries; a count of 2 skips.
                    if (savedRecord != null && !savedRecord.Failed && !string.IsNullOrEmpty(savedRecord.FirmwareRevision))
                    {
                        if (savedRecord.Manufacturer == "<Unknown Manufacturer>")
                        {
                            if (savedGpibRecord.IdnFailCount > 1)
                            {
                                verify = false;
                                instrument.Failed = false;
                                instrument.Manufacturer = savedRecord.Manufacturer;
                                instrument.ModelNumber = savedRecord.ModelNumber;
                                instrument.SerialNumber = savedRecord.SerialNumber;
                                instrument.FirmwareRevision = savedRecord.FirmwareRevision;
                                instrument.FailedReason = string.Empty;
                                instrument.WarningReason = string.Empty;
                                instrument.Warning = false;
                                instrument.AutoIdentify = false;
                            }
                        }
                        else
                        {
                            // A saved record with a real manufacturer skips the query and clears
                            // failure and warning state; identity fields are only back-filled,
                            // never replaced.
                            verify = false;
                            instrument.Failed = false;
                            instrument.Warning = false;
                            instrument.FailedReason = string.Empty;
                            instrument.WarningReason = string.Empty;
                            // If the instrumentation manufacturer or model number are empty, update them as well.
                            if (string.IsNullOrEmpty(instrument.Manufacturer) || string.IsNullOrEmpty(instrument.ModelNumber))
                            {
                                instrument.Manufacturer = savedRecord.Manufacturer;
                                instrument.ModelNumber = savedRecord.ModelNumber;
                                instrument.SerialNumber = savedRecord.SerialNumber;
                                instrument.FirmwareRevision = savedRecord.FirmwareRevision;
                            }
                        }
                    }

                    // If that instrument's open session count is greater than 0 and it is already
                    // in the model, then consider it verified without querying the id.
                    if (instrument.OpenSessionCount > 0 && savedRecord != null)
                    {
                        verify = false;
                        instrument.Failed = false;
                        mLogger.LogInformation($"{instrument.VisaName} is verified because it has {instrument.OpenSessionCount} open session(s) and is in the model.");
                    }

                    // Manual verification forces the query even where the checks above cleared
                    // verify, but nothing is queried while AutoIdentify is false.
                    if ((verify || instrument.IsManuallyVerify) && instrument.AutoIdentify)
                    {
                        var deviceData = new DeviceIdentifyingData();

                        // Synchronous mode blocks on the query; otherwise GetDeviceAttributesTimed
                        // bounds the wait.
                        if (SynchronousIoMode)
                        {
                            GetDeviceAttributes(instrument.VisaName, deviceData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(
                                instrument.VisaName,
                                deviceData,
                                AsynchronousIoTimeoutMilliseconds);
                        }


                        instrument.FailedReason = deviceData.FailedReason;
                        instrument.WarningReason = deviceData.WarningReason;
                        // Failed and Warning follow whether the query filled the reason strings,
                        // so a timeout shows up here as a warning.
                        instrument.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        instrument.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);

                        if (!instrument.Failed && !instrument.Warning)
                        {
                            instrument.Manufacturer = deviceData.Manufacturer;
                            instrument.ModelNumber = deviceData.ModelNumber;
                            instrument.SerialNumber = deviceData.SerialNumber;
                            instrument.FirmwareRevision = deviceData.FirmwareRevision;
                        }
                        else
                        {
                            // A failed or warned query does not leave the instrument failed:
                            // placeholder identity is stored, the fail count rises, and both flags
                            // and reasons are cleared. Example: a first failure with no saved
                            // record sets the count to 1 and a GUID serial; once the saved record
                            // shows a nonzero count, a later failure keeps the serial the
                            // instrument already carries.
                            instrument.Manufacturer = "<Unknown Manufacturer>";
                            instrument.ModelNumber = "<Unknown Model>";
                            // Only create a fake SN if the IDN failed for the first time.
                            if (savedGpibRecord == null || savedGpibRecord.IdnFailCount == 0)
                            {
                                instrument.SerialNumber = Guid.NewGuid().ToString();
                            }
                            ++instrument.IdnFailCount;
                            instrument.FirmwareRevision = "<Unknown Revision>";
                            instrument.FailedReason = string.Empty;
                            instrument.WarningReason = string.Empty;
                            instrument.Failed = false;
                            instrument.Warning = false;
                        }
                    }
                }
                else
                {
                    // A device whose repository parent is missing or is not a GPIB/USB interface
                    // is failed without any query.
                    instrument.Failed = true;
                    instrument.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                // Reached for an element that VerifyElement did not fail and that is neither a
                // GPIB/USB interface nor a GPIB device; the reason is recorded and logged.
                newElement.FailedReason = "This is not a valid element for this agent.";
                mLogger.LogError(newElement.FailedReason);
            }

            // Apply the device-specific mitigations configured for this device in the model.
            if (newElement is ModelDevice)
            {
                // The adapter is optional; with none registered, no mitigations are applied.
                // Devices reach this step whatever the verification outcome.
                var mitigation = mServiceProvider.GetService<IMitigationAdapter>();
                if (mitigation != null)
                {
                    mitigation.ApplyMitigations(newElement as ModelDevice);
                }
            }

            return newElement;
        }

        /// <summary>
        /// Get the identifying information and support status of an attached device at a given VISA address.
        /// </summary>
        /// <param name="visaAddress">Address of instrument to query</param>
        /// <param name="deviceData">Data record where the returned VISA data is stored</param>
        /// <param name="timeoutMs">Miliseconds allowed for doing GetDeviceAttributes().</param>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // Create a thread
            var thread = new Thread(() =>
            {
                // An interruption of the worker becomes a failure reason; other exceptions are
                // already turned into reasons inside GetDeviceAttributes.
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    mLogger.LogError($"ThreadInterruptException while processing {visaAddress}");
                }
            });

            // Launch it.  Use a stop watch to measure how long it takes.
            var stopwatch = new Stopwatch();
            stopwatch.Restart();
            // A background thread cannot keep the process alive if the query is still hanging
            // after the timeout.
            thread.IsBackground = true;
            thread.Start();

            // Wait for timeout milliseconds for the thread to finish.
            if (!thread.Join(timeoutMs))
            {
                // On timeout the worker is not stopped; only a warning is recorded, which DoVerify
                // then treats like a failed query.
                deviceData.WarningReason = "Timeout while getting device attributes";
                mLogger.LogError($"Timeout while getting device attributes of {visaAddress}");
            }

            // Report how long it took.
            stopwatch.Stop();
            // The elapsed time runs from start to the end of the join, so after a timeout it is
            // close to timeoutMs.
            if (deviceData.FailedReason == string.Empty)
            {
                mLogger.LogInformation($"{stopwatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} IDN = {deviceData.IdnString}");
            }
            else
            {
                //report what happened
                mLogger.LogInformation($"{stopwatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} failed - {deviceData.FailedReason}");
            }
            if (deviceData.WarningReason != string.Empty)
            {
                mLogger.LogInformation($"{stopwatch.ElapsedMilliseconds,5} milliseconds: {visaAddress} warning - {deviceData.WarningReason}");
            }

        }

        /// <summary>
        /// Get the identifying information and support status of an attached device at a given VISA address.
        /// </summary>
        /// <param name="visaAddress">Address of instrument to query</param>
        /// <param name="deviceData">Data record where the returned VISA data is stored</param>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            // Opens the default resource manager and a session on the address, reads and parses
            // the identity string, then closes both and returns the client to the factory. Open
            // failures become FailedReason text; any exception, including one rethrown from the
            // read, becomes a FailedReason in the outer catch.
            try
            {
                var clientFactory = mServiceProvider.GetService<IIORemoteClientFactory>();
                IIORemoteClient ioClient = clientFactory.GetRemoteKeysightVisaClient();
                if (ioClient != null)
                {
                    // Set on every call before any session is opened, since the client comes from
                    // a shared factory.
                    ioClient.SetUseKeysightVisa(true);
                    RetCode status = (int)VisaBase.Status.OtherError;
                    int defaultRm;
                    status = ioClient.ViOpenDefaultRM(out defaultRm);
                    // Any status at or above Success counts as success, so codes with higher
                    // values also pass.
                    if (status >= (int)VisaBase.Status.Success)
                    {
                        int vi;
                        status = ioClient.ViOpen(defaultRm, visaAddress, (int)VisaBase.AccessModes.None, 0, out vi);
                        if (status >= (int)VisaBase.Status.Success)
                        {
                            // Set an I/O timeout
                            ioClient.ViSetAttribute(vi, (int)VisaBase.Attributes.TmoValue, 2000);
                            // If the read throws, both sessions are closed and the client is
                            // returned before rethrowing, because the normal cleanup below would
                            // otherwise be skipped.
                            try
                            {
                                deviceData.ReadAndParseIdnStringData(ioClient, vi, visaAddress, false, 0, null);
                            }
                            catch
                            {
                                ioClient.ViClose(vi);
                                ioClient.ViClose(defaultRm);
                                clientFactory.UngetRemoteClient(ioClient);
                                throw;
                            }
                            ioClient.ViClose(vi);

                            // A reply that named a manufacturer but no revision gets placeholder
                            // revision text, so the saved record later has the non-empty revision
                            // DoVerify needs before it will skip the query.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                // Make something up for firmware revision in this case
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                            }
                        }
                        else
                        {
                            mLogger.LogInformation($"viOpen({visaAddress}) ERROR");
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }
                    // The resource manager is closed on both the success path and the viOpen
                    // failure path.
                    ioClient.ViClose(defaultRm);
                }
                clientFactory.UngetRemoteClient(ioClient);
            }
            catch (Exception e)
            {
                deviceData.FailedReason = $"threw an exception: {e}";
            }
        }

        #endregion

        #region IManuallyVerifyStrategy members
        /// <summary>
        /// The flag is set on the caller's element itself before DoVerify clones it, so the clone
        /// inherits it and the identity query runs even when the skip rules apply; an element that
        /// is not a GPIB device is verified unchanged.
        /// </summary>
        public ModelElement DoManuallyVerify(ModelElement element, IInstrumentRepository repository)
        {
            var modDev = element as ModelDeviceGpib;
            if (modDev != null)
            {
                modDev.IsManuallyVerify = true;
            }
            element = DoVerify(element, repository);
            return element;
        }
        #endregion

        #region IManuallyAdd members
        /// <summary>
        /// Offers the single entry GPIB instrument when at least one interface whose VISA name
        /// starts with GPIB is not a VXI-11 server; ConstructElement later matches that text by
        /// prefix.
        /// </summary>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository repository)
        {
            // Get existing GPIB interfaces
            var repositoryInterfaces = repository.GetInterfaces()
                .Where(e => e.VisaName.StartsWith("GPIB") && !e.IsVxi11Server())
                 .Select(e => e.VisaName)
                 .ToList();
            var deviceTypes = new List<string>();

            if (repositoryInterfaces.Count > 0)
            {
                deviceTypes.Add("GPIB instrument");
            }

            return deviceTypes;
        }

        /// <summary>
        /// With no qualifying interface the dictionary comes back empty. Interfaces here are chosen
        /// by VISA interface type, not by the name prefix GetManuallyAddableDevices uses.
        /// </summary>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository repository)
        {
            var parameters = new MetaDictionary();

            // Get GPIB interfaces that aren't server interfaces
            var repositoryInterfaces = repository.GetInterfaces()
                .Where(e => e is ModelInterface && ((ModelInterface)e).VisaInterfaceType == VisaInterfaceType.visaGpib && !e.IsVxi11Server())
                .ToList();

            // If interfaces exist, populate the Manual Add dialog with the default instrument
            // parameters (address, and associated interface)
            if (repositoryInterfaces.Any())
            {
                var availableInterfaces = new MetaList();
                foreach (var modelInterface in repositoryInterfaces)
                {
                    availableInterfaces.Add(modelInterface.VisaName);
                }
                parameters["GpibAvailableInterfaces"] = availableInterfaces;
                // The first interface is preselected; ConstructElement reads GpibChosenInterface
                // back to find the parent of a newly added device.
                parameters["GpibChosenInterface"] = availableInterfaces[0];
                parameters["GpibParentVisaInterfaceId"] = string.Empty;

                // A blank statically defined device supplies the default instrument fields; its
                // record lists every device key, with AgentName already replaced by this agent's
                // id.
                var gpibIntfc = new ModelDeviceGpib("GpibDeviceAgentId");
                gpibIntfc.StaticallyDefined = true;

                var record = CreateDeviceRepresentation(gpibIntfc);
                foreach (var prop in record.GetAllPropertyNames())
                {
                    parameters[prop] = record.GetProperty(prop);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Builds an interface or device from dialog parameters by copying every non-null key as a
        /// string into a data record and reconstituting it, so parameter names must match the
        /// record keys. Names are matched by case-insensitive prefix, so any text after the prefix
        /// is ignored.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository repository)
        {
            var interfaceType = "USB/GPIB interface";
            var deviceType = "GPIB instrument";
            ModelElement newElement = null;

            var keys = parameters.Keys;
            var persistentId = parameters.GetString("PersistentId", string.Empty);
            if (name.StartsWith(interfaceType, StringComparison.InvariantCultureIgnoreCase))
            {
                var raw = new InterfaceDataRecord(persistentId);
                foreach (var key in keys)
                {
                    if (key != null)
                    {
                        var value = parameters.GetString(key);
                        raw.AddProperty(key, value);
                    }
                }
                newElement = ReconstituteInterface(raw);
            }
            else if (name.StartsWith(deviceType, StringComparison.InvariantCultureIgnoreCase))
            {
                var raw = new DeviceDataRecord(persistentId);
                foreach (var key in keys)
                {
                    if (key != null)
                    {
                        var value = parameters.GetString(key);
                        raw.AddProperty(key, value);
                    }
                }
                newElement = ReconstituteDevice(raw);
                var baseOp = string.Empty;
                var parentVisaName = string.Empty;
                ModelElement parent = null;
                // A device record that already names a parent is treated as an edit and the parent
                // is looked up by id; otherwise it is an add and the parent is the interface whose
                // VISA name equals GpibChosenInterface.
                if (!string.IsNullOrEmpty(newElement.ParentId))
                {
                    baseOp = "Edit";
                    parent = repository.FindById(newElement.ParentId);
                    if (parent is ModelInterface)
                    {
                        parentVisaName = ((ModelInterface)parent).VisaInterfaceId;
                    }
                }
                else
                {
                    baseOp = "Add";
                    parentVisaName = parameters.GetString("GpibChosenInterface");
                    if (parentVisaName != string.Empty)
                    {
                        parent = repository.GetInterfaces().Where(e => e.VisaName == parentVisaName).FirstOrDefault();
                    }
                }
                // Parent, ParentId and AgentName are taken from the parent found; without one the
                // device keeps what the record held and the problem is only logged, not thrown.
                if (parent != null)
                {
                    newElement.Parent = parent;
                    newElement.ParentId = parent.PersistentId;
                    newElement.AgentName = parent.AgentName;
                }
                var gpibInstrument = newElement as ModelDeviceGpib;
                mLogger.LogInformation($"{baseOp} GPIB instrument {gpibInstrument.VisaName}, AgentName = {gpibInstrument.AgentName}");
                if (newElement.Parent == null)
                {
                    mLogger.LogError($"GPIB instrument parent '{parentVisaName}' was not found");
                }
                if (newElement.AgentName == "GpibDeviceAgentId")
                {
                    mLogger.LogError($"ParentInterface has not been set.  parentVisaName = {parentVisaName}");
                }
            }
            else
            {
                mLogger.LogError($"Don't know how to construct '{name}'");
            }
            return newElement;
        }
        #endregion

        #region IManuallyEdit members
        /// <summary>
        /// Lists statically defined GPIB devices first, then GPIB/USB interfaces, each group sorted
        /// on its own. Every entry is a type prefix, a space and the VISA name, which
        /// GetEditableParameters splits apart again. Devices are chosen by type only.
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository repository)
        {
            var devices = new List<string>();

            // Devices
            var repositoryDevices = repository.GetDevices()
                .Where(e => e is ModelDeviceGpib && e.StaticallyDefined)
                .Select(e => string.Format("{0} {1}", "GPIB instrument", e.VisaName))
                .ToList();
            repositoryDevices.Sort();
            devices.AddRange(repositoryDevices);

            // Interfaces
            var repositoryInterfaces = repository.GetInterfaces()
                .Where(e => e is ModelInterfaceGpibUsb)
                .Select(e => string.Format("{0} {1}", "USB/GPIB interface", e.VisaName))
                .ToList();
            repositoryInterfaces.Sort();
            devices.AddRange(repositoryInterfaces);

            return devices;
        }

        /// <summary>
        /// Strips the prefix and trims to get the VISA name; a name not in the repository returns
        /// an empty dictionary. Example: GPIB instrument GPIB0::5::INSTR looks up GPIB0::5::INSTR.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary editableParameters = new MetaDictionary();
            ModelInterface parentInterface = null;

            var name = string.Empty;

            if (editName.StartsWith("GPIB instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                name = editName.Replace("GPIB instrument", string.Empty).Trim();
                var selectedInstrument = model.FindByVisaName(name);
                if (selectedInstrument == null)
                {
                    return editableParameters;
                }

                parentInterface = model.GetParent(selectedInstrument) as ModelInterface;

                // An instrument edit passes no in-use addresses, unlike the interface edit below.
                var addresses = new List<Tuple<int, int>>();
                editableParameters = ApiRepresentationGpibUsb.MakeDeviceParameters(
                    this,
                    (ModelDeviceGpib)selectedInstrument,
                    addresses);

                // Only the instrument's current parent is offered, and it is also preselected.
                var availableInterfaces = new MetaList();
                availableInterfaces.Add(parentInterface.VisaInterfaceId);
                editableParameters["GpibAvailableInterfaces"] = availableInterfaces;

                editableParameters["GpibChosenInterface"] = parentInterface.VisaInterfaceId;

                mLogger.LogInformation($"for {editName} on interface {editableParameters["GpibChosenInterface"]}");
            }
            else if (editName.StartsWith("USB/GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                name = editName.Replace("USB/GPIB interface", string.Empty).Trim();
                var selectedInterface = model.FindByVisaName(name);
                if (selectedInterface == null)
                {
                    return editableParameters;
                }

                parentInterface = selectedInterface as ModelInterfaceGpibUsb;

                // Derive the list of addresses in use by the instruments on this interface - so that we
                // can ensure we don't pick a duplicate
                var addresses = GetUsedGpibAddresses(parentInterface, model);
                editableParameters = ApiRepresentationGpibUsb.MakeInterfaceParameters(
                    this,
                    (ModelInterfaceGpibUsb)selectedInterface,
                    addresses);

                // The default auto-poll state is off when the auto-scan mitigation is required
                var mitigation = mServiceProvider.GetService<IMitigationAdapter>();
                var defaultAutoPol = true;
                if (mitigation.IsMitigationRequired(parentInterface, "Mitigation_GpibAutoScanDisabled_Id"))
                {
                    defaultAutoPol = false;
                }
                editableParameters["DefaultAutoPolState"] = defaultAutoPol;
            }
            else
            {
                mLogger.LogError($"Don't know how to edit '{editName}'");
            }

            return editableParameters;
        }
        #endregion

        #region IUnDiscoverable members
        /// <summary>
        /// Children go first, so the returned list names them before the elements
        /// DefaultDeleteDevice removed; a null from DeleteChildren adds nothing.
        /// </summary>
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            var deletedInstruments = new List<ModelElement>();

            // Delete the device from the repository.
            // Deletion of Gpib interface will also delete attached instruments.
            var childrenDeleted = model.DeleteChildren(name);
            var deleted = model.DefaultDeleteDevice(name);

            if (childrenDeleted != null)
            {
                deletedInstruments.AddRange(childrenDeleted);
            }

            deletedInstruments.AddRange(deleted);

            return deletedInstruments;
        }
        #endregion

        #region IAdvertiseMessage members
        /// <summary>
        /// Builds announcements from the mitigation messages of each GPIB device of this agent,
        /// filtered by whether its parent interface has auto-poll explicitly overridden on. Devices
        /// without a parent add nothing.
        /// </summary>
        public IEnumerable<MessageRecord> GetAnnouncements(IInstrumentRepository model)
        {
            // get all elements in the model that are from this agent
            var myElements = model.GetElementsForAgent(AgentId);

            var announcements = new List<MessageRecord>();
            foreach (var element in myElements)
            {
                // Each device is handled on its own, so devices sharing an interface each
                // contribute their own messages.
                if (element as ModelDeviceGpib != null)
                {
                    // this element is a device from my agent.
                    // see if its parent interface has auto scan disabled.
                    var parent = (ModelInterface)element.Parent;
                    if (parent != null)
                    {
                        var autoPoll = parent.ExplicitUserAutoPollOverride;
                        var messages = element.MitigationMessages.GetAllMessages();

                        //To deal with above messages, look for Mitigation_GpibAutoScanDisabled_Id
                        //if there are multiple messages, suppress them in presentation and make a union announcement.
                        //Otherwise put the messages in for presentation (unchanged).
                        var autoMitigations = messages.Where(r => r.MessageId == "Mitigation_GpibAutoScanDisabled_Id");
                        // Example: three auto-scan messages plus one other with the override off
                        // give one combined message built from the first auto-scan message's
                        // context and parameters, plus the other message; with the override on
                        // only the other message remains.
                        if (autoMitigations.Count() > 1)
                        {
                            if (!autoPoll)
                            {
                                var first = autoMitigations.First();
                                var msg = new MessageRecord(first.MessageId, "Mitigation_MultipleGpibAutoScanDisabled_Format");
                                msg.Context = first.Context;
                                msg.Parameters.AddRange(first.Parameters);
                                announcements.Add(msg);
                            }
                            var noAutos = messages.Where(r => r.MessageId != "Mitigation_GpibAutoScanDisabled_Id");
                            announcements.AddRange(noAutos);
                        }
                        else
                        {
                            // With at most one auto-scan message, all messages pass unchanged when
                            // the override is off, and the auto-scan one is dropped when it is on.
                            if (!autoPoll)
                            {
                                announcements.AddRange(messages);
                            }
                            else
                            {
                                var noAutos = messages.Where(r => r.MessageId != "Mitigation_GpibAutoScanDisabled_Id");
                                announcements.AddRange(noAutos);
                            }
                        }
                    }
                }
            }
            return announcements;
        }
        #endregion

        #region Private members

        /// <summary>
        /// Get a list of address pairs in use on an interface, so that
        /// manual add will not choose one of those.  First of the pair will be primary.  Second of
        /// the pair will be secondary, or -1.
        /// <param name="thisInterface">Interface whose devices' addresses are collected.</param>
        /// <param name="repository">Instrument repository</param>
        /// <returns>Addresses in use.</returns>
        /// </summary>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, IInstrumentRepository repository)
        {
            var addresses = new List<Tuple<int, int>>();
            if (thisInterface == null)
            {
                return addresses;
            }

            // Example: children at 5/-1 and 7/2 on an interface with bus address 21 give (5,-1),
            // (7,2) and (21,-1). Children that are not GPIB devices are skipped and duplicate
            // pairs are kept.
            foreach (var item in repository.GetChildren(thisInterface))
            {
                if (item is ModelDeviceGpib)
                {
                    var dev = item as ModelDeviceGpib;
                    var pair = new Tuple<int, int>(dev.PrimaryAddress, dev.SecondaryAddress);
                    addresses.Add(pair);
                }
            }

            var gInterface = thisInterface as ModelInterfaceGpibUsb;
            if (gInterface != null)
            {
                // Manual add will not choose the interface's own bus address
                var pair = new Tuple<int, int>(gInterface.BusAddress, -1);
                addresses.Add(pair);
            }

            return addresses;
        }

        /// <summary>
        /// Each index read from the record is checked against its table before use, so a missing or
        /// out-of-range value falls back to a fixed index instead of throwing.
        /// </summary>
        private static void ExtractKeysight488InterfacePropertiesFromNVPairs(
            InterfaceDataRecord raw,
            ModelInterfaceGpibUsb intfc)
        {
            intfc.Keysight488AUTOPOLL = raw.GetBool("Agilent488AUTOPOLL");
            intfc.Keysight488EOSChar = raw.GetInt("Agilent488EOSChar");
            intfc.Keysight488EOSrd = raw.GetBool("Agilent488EOSrd");
            intfc.Keysight488EOSwrt = raw.GetBool("Agilent488EOSwrt");
            intfc.Keysight488EOT = raw.GetBool("Agilent488EOT");
            intfc.Keysight488SRE = raw.GetBool("Agilent488SRE");

            // A missing value reads as -1 and, like any out-of-range index, falls back to index 0.
            var ppolltimeIndex = raw.GetLeadingInt("Agilent488PPollTime", -1);
            if (ppolltimeIndex < 0 || ppolltimeIndex >= AgentKeys.Keysight488PPollTimeRange.GetLength(0))
            {
                ppolltimeIndex = 0;
            }
            intfc.Keysight488PPollTime = AgentKeys.Keysight488PPollTimeRange[ppolltimeIndex];

            var tmoIndex = raw.GetLeadingInt("Agilent488TMO", -1);
            if (tmoIndex < 0 || tmoIndex >= AgentKeys.Keysight488TMORange.GetLength(0))
            {
                // use default value (timeout = 10000 msec)
                tmoIndex = 13;
            }
            intfc.Keysight488TMO = AgentKeys.Keysight488TMORange[tmoIndex];

            // find the first entry in the Agilent488Timing table that has a numeric
            // value that is >= the saved value (or the last entry if none is >= saved value)

            var index = 1; // index = 1 gives a default Timing of "T1s" if Agilent488Timing fetch fails below
            // A missing or non-positive timing keeps index 1. Otherwise the scan starts past the
            // last entry and walks down, stopping at the first entry it meets whose leading number
            // is at least the saved value; if none qualifies it ends at index 0. Example: entries
            // with leading numbers 1, 2 and 3 and a saved 5 end at index 0.
            var timingValue = raw.GetLeadingInt("Agilent488Timing", -1);
            if (timingValue > 0)
            {
                index = AgentKeys.Keysight488TimingRange.GetLength(0);
                while (index > 0)
                {
                    index--;
                    if (ConfigDataRecord.ParseLeadingInt(AgentKeys.Keysight488TimingRange[index], 0) >= timingValue)
                    {
                        break;
                    }
                }
            }
            intfc.Keysight488Timing = AgentKeys.Keysight488TimingRange[index];
        }

        /// <summary>
        /// Each property is stored in its ToString form under the keys the extractor reads; the
        /// board number entry has no counterpart in the extractor.
        /// </summary>
        private static void AddKeysight488InterfacePropertiesAsNVPairs(
            InterfaceDataRecord raw,
            ModelInterfaceGpibUsb specificIntfc)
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

        /// <summary>
        /// Elements other than GPIB devices yield an empty dictionary whose keys compare
        /// case-insensitively; a GPIB device yields the property map of its
        /// CreateDeviceRepresentation record.
        /// </summary>
        private IMetaDictionary GetElementRepresentation(ModelElement element)
        {
            var gpibInterface = element as ModelDeviceGpib;
            var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (gpibInterface != null)
            {
                record = CreateDeviceRepresentation(gpibInterface).Properties;
            }

            return new MetaDictionary(record);
        }
        #endregion
    }
}
