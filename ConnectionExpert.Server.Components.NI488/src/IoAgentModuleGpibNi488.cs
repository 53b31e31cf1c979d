/*
 * Discovers, verifies, persists and auto-configures GPIB interfaces of type
 * ModelInterfaceGpibNi488 and their ModelDeviceGpib instruments for the instrument repository.
 * Discovery, auto-configuration and verification each fetch the hardware config DLL (IConfigDll)
 * by agent name and wrap their queries in InitializeDll and UninitializeDll. Results come back as
 * clones or DLL-supplied objects carrying Verified, Failed and Deleted flags; the repository
 * elements are not edited in place. Initialize registers the DLL type and this instance under the
 * agent id, which is the same key the later lookups use. Persistence goes through name/value
 * records with fixed keys, and device identification opens VISA sessions through a remote client,
 * either directly or on a timed background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;

// ReSharper disable once CheckNamespace
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.NI488
{
    /// <summary>
    /// IO Agent GpibNi488 Module
    /// </summary>
    public class IoAgentModuleGpibNi488 : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IPreRefresh
    {
        /// <summary>
        /// Service container - currently only used in the Initialize method to add the agents' data access map to the container underneath it.
        /// </summary>
        private readonly IServiceCollection mServices;

        /// <summary>
        /// Provides access to the services needed by this agent.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        
        private readonly ILogger mLogger;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibNi488).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpib).Name;

        /// <summary>
        /// Initializes a new instance of the IoAgentGpibNi488 class.
        /// </summary>
        public IoAgentModuleGpibNi488(IServiceCollection container, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibNi488>();
            mServiceProvider = serviceProvider;
            mServices = container;
            // By default identification runs on a background thread capped at 10000 ms (see
            // GetDeviceAttributesTimed); setting SynchronousIoMode to true makes DoVerify run the
            // VISA query on the caller's thread with no cap of its own.
            this.SynchronousIoMode = false;
            this.AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// This id is the key for every registration in Initialize and for each IConfigDll lookup,
        /// and CanReconstitute compares it against the "AgentName" field of persisted records. It
        /// is static so it can be read without an instance.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentGpibNi488";
        }

        /// <summary>
        /// CanReconstitute accepts only records whose "Interface" field equals this driver name
        /// exactly.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "nigpib";
        }

        /// <summary>
        /// Reached through VisaIntfaceType: GetUnconfiguredInterfaces uses it to select existing
        /// repository interfaces of this VISA type, and CreateInterfaceRepresentation stores it
        /// under "VisaIntfType".
        /// </summary>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Gpib);
        }

        public static bool GetEnableExportDefault()
        {
            return false;
        }

        public static int GetAutoConfigPriority()
        {
            return 1000;
        }

        /// <summary>
        /// DoVerify reads these two settings to choose between direct and timed identification; the
        /// timeout is in milliseconds and is handed straight to Thread.Join.
        /// </summary>
        public bool SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        public override string AgentId => GetAgentId();

        public override void Initialize()
        {
            // Registers the DLL type and this one instance for all six interfaces it serves, every
            // one keyed by AgentId, so the GetService<IConfigDll>(AgentName) calls below can find
            // the DLL under that id.
            mServices.TryAddEnumerable<IConfigDll, HwConfigGpibNi488>(AgentId);
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            mServices.TryRegisterInstance<IPreRefresh>(AgentId, this);
        }

        /// <summary>
        /// The discovery stage in discovery strategy.
        /// </summary>
        /// <value>The stage.</value>
        public override DiscoveryStage Stage => KnownDiscoveryStages.DiscoveryLocal;

        /// <summary>
        /// A GPIB NI488 root limits the check to that one interface. Any other root, null included,
        /// passes every repository interface on, and InterfaceDoDiscovery ignores those of other
        /// types. With no IConfigDll registered, the method returns an empty list and touches no
        /// hardware.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            List<ModelElement> returnValue = new List<ModelElement>();

            var gpibNi488Interface = discoveryRoot as ModelInterfaceGpibNi488;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                // The DLL is initialized once for the whole pass and uninitialized after the last
                // interface, so InterfaceIsPresent and FindAndUpdateDevices run while it is
                // active.
                hw.InitializeDll();

                var interfaces = model.GetInterfaces();

                if (gpibNi488Interface == null)
                {
                    foreach (var intf in interfaces)
                    {
                        InterfaceDoDiscovery(hw, intf, model, returnValue);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, gpibNi488Interface, model, returnValue);
                }

                hw.UninitializeDll();
            }

            return returnValue;
        }

        /// <summary>
        /// Adds its results to the caller's list, which lets DoDiscovery collect them across
        /// interfaces. A present interface is added as a clone. When that interface is system
        /// controller, its bus devices are reconciled; otherwise its model children are reported
        /// Deleted. An absent interface and each of its children are reported Failed. An element
        /// that is not a GPIB NI488 interface adds nothing.
        /// </summary>
        private void InterfaceDoDiscovery(ConnectionExpert.Server.Framework.IConfigDll hw, ModelElement modelInterface, ConnectionExpert.Server.Framework.IInstrumentRepository model, List<ModelElement> list)
        {
            ModelInterfaceGpibNi488 modelInterfaceGpibNi488 = modelInterface as ModelInterfaceGpibNi488;

            if (modelInterfaceGpibNi488 != null)
            {
                ModelInterfaceGpibNi488 clone = (ModelInterfaceGpibNi488)modelInterfaceGpibNi488.Clone();

                if (InterfaceIsPresent(hw, clone))
                {
                    list.Add(clone);
                    // Bus reconciliation through FindAndUpdateDevices happens only for a system
                    // controller. For a board that is not system controller, each child device in
                    // the model is returned as a clone flagged Deleted.
                    if (modelInterfaceGpibNi488.NiSystemController)
                    {
                        FindAndUpdateDevices(hw, list, modelInterfaceGpibNi488, model);
                    }
                    else
                    {
                        foreach (ModelElement dev in model.GetDevices())
                        {
                            if (clone.ElementIsMyChild(dev))
                            {
                                ModelDeviceGpib modelDevice = (ModelDeviceGpib)dev.Clone();

                                // The VISA and SICL addresses are rebuilt from the clone's own
                                // address fields, so the returned element carries address strings
                                // even though no bus scan was made.
                                modelDevice.VisaName = modelDevice.BuildVisaAddress();
                                modelDevice.SiclAddress = modelDevice.BuildSiclAddress();
                                modelDevice.Deleted = true;
                                list.Add(modelDevice);
                            }
                        }
                    }
                }
                else
                {
                    // The interface clone is still added, flagged Failed. It is followed by every
                    // model device that ElementIsMyChild accepts, each flagged Failed and given
                    // addresses rebuilt from its own fields.
                    mLogger.LogInformation(string.Format("{0}: interface is no longer present.", modelInterface));
                    clone.Failed = true;
                    list.Add(clone);
                    foreach (ModelElement dev in model.GetDevices())
                    {
                        if (clone.ElementIsMyChild(dev))
                        {
                            ModelDeviceGpib modelDevice = (ModelDeviceGpib)dev.Clone();
                            modelDevice.Failed = true;
                            modelDevice.VisaName = modelDevice.BuildVisaAddress();
                            modelDevice.SiclAddress = modelDevice.BuildSiclAddress();
                            list.Add(modelDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles the model's existing GPIB children of interfaceElement with the devices the
        /// DLL finds. Each existing device that IsEquivalent to a found device becomes a clone with
        /// its flags cleared and the found device's addresses. Unmatched existing devices become
        /// Failed clones. Found devices left over are added as new. Example: existing A and B with
        /// found A2 (equivalent to A) and C gives an updated A, a Failed B and a new C.
        /// </summary>
        private void FindAndUpdateDevices(ConnectionExpert.Server.Framework.IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            List<ModelDeviceGpib> existingDevices = new List<ModelDeviceGpib>();

            foreach (var dev in model.GetChildren(interfaceElement))
            {
                ModelDeviceGpib gpibDev = dev as ModelDeviceGpib;
                if (gpibDev != null)
                {
                    ModelDeviceGpib existingClone = (ModelDeviceGpib)gpibDev.Clone();
                    existingDevices.Add(existingClone);
                }
            }

            List<ModelDevice> foundDevices;
            // With auto-discovery off there is no bus scan: the found list is the existing clones
            // themselves, so existing devices are matched only against the model's own devices.
            if (interfaceElement.AutoDiscoverDevices)
            {
                foundDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                foundDevices = new List<ModelDevice>(existingDevices);
            }

            foreach (var existingDevice in existingDevices)
            {
                ModelDevice foundDeviceThatMatches = null;

                foreach (var foundDevice in foundDevices)
                {
                    // The first equivalent found device wins, and the break stops the search
                    // there. That device is then removed below, so it cannot also match a later
                    // existing device.
                    if ((foundDevice as ModelDeviceGpib).IsEquivalent(existingDevice))
                    {
                        ModelDeviceGpib clone = (ModelDeviceGpib)existingDevice.Clone();
                        clone.Verified = false;
                        clone.Failed = false;
                        clone.Deleted = false;
                        clone.VisaName = foundDevice.VisaName;
                        clone.SiclAddress = foundDevice.SiclAddress;
                        list.Add(clone);
                        foundDeviceThatMatches = foundDevice;
                        break;
                    }
                }
                // Nothing on the bus matched, so the device is reported Failed, with addresses
                // rebuilt from its stored primary and secondary values.
                if (foundDeviceThatMatches == null)
                {
                    ModelDeviceGpib clone = (ModelDeviceGpib)existingDevice.Clone();
                    clone.Failed = true;
                    clone.VisaName = clone.BuildVisaAddress();
                    clone.SiclAddress = clone.BuildSiclAddress();
                    list.Add(clone);
                }
                else
                {
                    // The removal happens after the inner foreach has exited through break, so the
                    // list is never changed while it is being enumerated. Whatever remains once
                    // the outer loop ends counts as new.
                    foundDevices.Remove(foundDeviceThatMatches);
                }
            }

            // The remaining found devices are the DLL's own objects, not clones. Each is attached
            // to this interface by parent id, agent name and parent reference before it is
            // returned.
            foreach (ModelDevice newDevice in foundDevices)
            {
                newDevice.ParentId = interfaceElement.PersistentId;
                newDevice.AgentName = interfaceElement.AgentName;
                newDevice.Parent = interfaceElement;
                mLogger.LogInformation($"{newDevice} is new");
                list.Add(newDevice);
            }
        }

        /// <summary>
        /// Searches the interfaces the DLL currently reports for one with the same AgentName that
        /// IsEquivalent to the given interface. It returns false when the given interface is not a
        /// GPIB NI488 one. The DLL is queried on every call; DoDiscovery makes these calls between
        /// its InitializeDll and UninitializeDll.
        /// </summary>
        private bool InterfaceIsPresent(ConnectionExpert.Server.Framework.IConfigDll hw, ModelInterface modelInterface)
        {
            bool isPresent = false;

            var availableInterfaces = hw.GetAvailableInterfaces();
            ModelInterfaceGpibNi488 mX = modelInterface as ModelInterfaceGpibNi488;
            foreach (ModelInterface intf in availableInterfaces)
            {
                if (modelInterface.AgentName == intf.AgentName)
                {
                    ModelInterfaceGpibNi488 mY = intf as ModelInterfaceGpibNi488;
                    if (mY != null && mX != null)
                    {
                        if (mY.IsEquivalent(mX))
                        {
                            isPresent = true;
                            break;
                        }
                    }
                }
            }
            return isPresent;
        }
        /// <summary>
        /// AgentName and AgentId both return GetAgentId(), so the IConfigDll lookups by AgentName
        /// reach the registration Initialize made under AgentId.
        /// </summary>
        public string AgentName => GetAgentId();
        public string VisaIntfaceType => GetVisaIntfTypeString();
        public bool EnableExportDefault => GetEnableExportDefault();
        public int AutoConfigurePriority => GetAutoConfigPriority();

        /// <summary>
        /// Accepts a record when its agent name is this agent's id and its Interface field equals
        /// GetTulipDriverName(). An empty agent name counts as this agent. Example: Interface
        /// "nigpib" with AgentName empty gives true; the same Interface under another agent's name
        /// gives false.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            string intfType = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");
            if (agentName == string.Empty)
            {
                agentName = this.AgentId;
            }
            bool returnValue = false;
            if (agentName == this.AgentId)
            {
                if (intfType == GetTulipDriverName())
                {
                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Applies the same agent and driver checks as the interface overload, and additionally
        /// rejects interface-resource VISA names. The VISA address is upper-cased before the
        /// substring test, so the test ignores case.
        /// </summary>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            string intfType = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");
            string visaName = raw.GetString("VisaAddress").ToUpper();
            if (agentName == string.Empty)
            {
                agentName = this.AgentId;
            }
            bool returnValue = false;
            if (agentName == this.AgentId)
            {
                if (intfType == GetTulipDriverName())
                {
                    // If the VISA Name contains 'VISAINTFRSRC', it's an interface resource rather than an instrument,
                    // and we don't want to import this VISA name as a device.
                    if (!visaName.Contains("VISAINTFRSRC"))
                    {
                        returnValue = true;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// A null or foreign record yields null. Otherwise the base helper fills the common fields
        /// and the NI-specific settings are then read by key.
        /// </summary>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (!CanReconstitute(raw))
            {
                return null;
            }

            ModelInterfaceGpibNi488 modelInterfaceGpibNi488 = new ModelInterfaceGpibNi488();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterfaceGpibNi488);

            // These seven keys are the same ones CreateInterfaceRepresentation writes, so an
            // interface written there is read back with the same settings.
            modelInterfaceGpibNi488.NiBusAddress = raw.GetInt("BusAddress");
            modelInterfaceGpibNi488.NiSystemController = raw.GetBool("SystemController");
            modelInterfaceGpibNi488.NiBoardNumber = raw.GetInt("BoardNumber");
            modelInterfaceGpibNi488.NiStartWithRENTrue = raw.GetBool("StartWithRENTrue");
            modelInterfaceGpibNi488.NiIopenTimeout = raw.GetInt("IopenTimeout");
            modelInterfaceGpibNi488.NiIrqLoopDelay = raw.GetInt("IrqLoopDelay");
            modelInterfaceGpibNi488.NiIcloseDelay = raw.GetInt("IcloseDelay");

            // Cleared after every property assignment, so the freshly loaded element counts as
            // unmodified whatever the setters did.
            modelInterfaceGpibNi488.Dirty = false;

            return modelInterfaceGpibNi488;
        }

        /// <summary>
        /// A foreign record yields null. Missing address fields fall back to -1.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstitute(raw))
            {
                return null;
            }

            ModelDeviceGpib dev = new ModelDeviceGpib(IoAgentModuleGpibNi488.GetAgentId());

            ExtractCommonDevicePropertiesFromNVPairs(raw, dev);

            dev.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            dev.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);
            // When no PrimaryAddress was stored, both addresses come from numeric parameters 0 and
            // 1 of the parsed VISA address, again with -1 passed as the fallback. This also
            // replaces a stored SecondaryAddress.
            if (dev.PrimaryAddress == -1)
            {

                VisaInfo visaInfo = new VisaInfo(raw.GetString("VisaAddress"));
                dev.PrimaryAddress = visaInfo.GetNumericParam(0, -1);
                dev.SecondaryAddress = visaInfo.GetNumericParam(1, -1);
            }
            return dev;
        }

        /// <summary>
        /// The record is constructed from the interface's PersistentId. The common properties,
        /// agent name and VISA type are written for any interface, while the NI-specific settings,
        /// stored as ToString text, are written only for a ModelInterfaceGpibNi488.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            InterfaceDataRecord returnValue = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, returnValue);

                returnValue.AddProperty("AgentName", this.AgentId);
                returnValue.AddProperty("VisaIntfType", this.VisaIntfaceType);
            }

            ModelInterfaceGpibNi488 modelInterfaceGpibNi488 = intfc as ModelInterfaceGpibNi488;
            if (modelInterfaceGpibNi488 != null)
            {
                returnValue.AddProperty("BoardNumber", modelInterfaceGpibNi488.NiBoardNumber.ToString());
                returnValue.AddProperty("BusAddress", modelInterfaceGpibNi488.NiBusAddress.ToString());
                returnValue.AddProperty("SystemController", modelInterfaceGpibNi488.NiSystemController.ToString());
                returnValue.AddProperty("StartWithRENTrue", modelInterfaceGpibNi488.NiStartWithRENTrue.ToString());
                returnValue.AddProperty("IrqLoopDelay", modelInterfaceGpibNi488.NiIrqLoopDelay.ToString());
                returnValue.AddProperty("IopenTimeout", modelInterfaceGpibNi488.NiIopenTimeout.ToString());
                returnValue.AddProperty("IcloseDelay", modelInterfaceGpibNi488.NiIcloseDelay.ToString());
                // SupportsIntfc is written as "True" for every GPIB NI488 interface;
                // ReconstituteInterface does not read it back.
                returnValue.AddProperty("SupportsIntfc", true.ToString());
            }

            return returnValue;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // Device records are constructed from the device's ParentId, whereas interface records
            // use their own PersistentId. For a device that is not a ModelDeviceGpib, nothing is
            // added to the record here.
            DeviceDataRecord returnValue = new DeviceDataRecord(device.ParentId);

            ModelDeviceGpib modelDeviceGpib = device as ModelDeviceGpib;
            if (modelDeviceGpib != null)
            {
                AddCommonDevicePropertiesAsNVPairs(device, returnValue);

                returnValue.AddProperty("AgentName", this.AgentId);

                var gpibDevice = device as ModelDeviceGpib;
                if (gpibDevice != null)
                {
                    // A -1 address is written as "-1". On read, a PrimaryAddress of -1 makes
                    // ReconstituteDevice derive both addresses from the VISA address instead.
                    returnValue.AddProperty("PrimaryAddress", gpibDevice.PrimaryAddress.ToString());
                    returnValue.AddProperty("SecondaryAddress", gpibDevice.SecondaryAddress.ToString());
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Takes each GPIB NI488 interface that the DLL reports and the repository lacks, derives
        /// its ids from the board number, and marks it Dirty. These are the DLL's own objects,
        /// changed in place. Example: board 0 gives LogicalUnit "32", VISA id "GPIB0" and SICL id
        /// "gpib0"; board 2 gives "34", "GPIB2" and "gpib2".
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            List<ModelInterface> returnThese = new List<ModelInterface>();

            var uninitializedInterfaces = GetUnconfiguredInterfaces(model);

            foreach (var i in uninitializedInterfaces)
            {
                ModelInterfaceGpibNi488 modelInterfaceGpibNi488 = i as ModelInterfaceGpibNi488;
                if (modelInterfaceGpibNi488 != null)
                {
                    int niBoardNumber = modelInterfaceGpibNi488.NiBoardNumber;
                    string niBoardName = $"GPIB{niBoardNumber}";

                    i.Dirty = true;
                    i.LogicalUnit = (32 + niBoardNumber).ToString();
                    i.VisaInterfaceId = niBoardName;
                    i.SiclInterfaceId = $"gpib{niBoardNumber}";
                    returnThese.Add(i);

                    // Runs after the interface has been added to the result. A clash with an
                    // existing VISA name only sets flags on the new element and changes nothing in
                    // the repository.
                    RenameConflictingInterface(model, i, niBoardName);
                }
            }

            return returnThese.ToArray();
        }

        /// <summary>
        /// Changes only newInterface. When the repository already holds an interface under this
        /// VISA name, it sets the special-handling flags naming newInterface as winner and that
        /// interface as loser. A device found under the name fails the as-cast and is ignored.
        /// </summary>
        private void RenameConflictingInterface(ConnectionExpert.Server.Framework.IInstrumentRepository model, ModelInterface newInterface, string niBoardName)
        {
            ModelInterface conflictingInterface = null;

            conflictingInterface = model.FindByVisaName(niBoardName) as ModelInterface;
            if (conflictingInterface != null)
            {
                // Mark the new interface so that it can claim the VISA id held by the conflicting interface.
                newInterface.SpecialHandlingNeedToClaimVisaIdInUse = true;
                newInterface.SpecialHandlingPersistentIdOfConflictWinner = newInterface.PersistentId;
                newInterface.SpecialHandlingPersistentIdOfConflictLoser = conflictingInterface.PersistentId;

                string logMessage = $"Conflicting interface was found for new NI interface that needs to be at {newInterface.VisaInterfaceId}. The existing interface will be renamed.";
                mLogger.LogInformation(logMessage);
            }
        }
        /// <summary>
        /// Gets a list of interfaces that are not present in this instrument repository model.
        /// </summary>
        /// <param name="model">The metdata description</param>
        /// <returns>An IEnumerable of interfaces that are available for a particular strategy to initialize</returns>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            // Checks every interface the DLL reports against the repository's interfaces of this
            // VISA type. A reported interface counts as configured when an existing GPIB NI488
            // interface has the same AgentName and IsEquivalent to it. The result is empty when no
            // DLL is registered or model is null. The returned items are the DLL's objects, and
            // AutoConfigure keeps only the GPIB NI488 ones.
            List<ModelInterface> unconfiguredList = new List<ModelInterface>();

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);

            if (hw != null && model != null)
            {
                // The DLL stays initialized for the whole comparison loop, because
                // GetAvailableInterfaces is called inside it.
                hw.InitializeDll();

                var existingInterfaces = model.GetInterfacesOfVisaType(VisaIntfaceType);

                foreach (var intf in hw.GetAvailableInterfaces())
                {
                    var modelInterfaceGpibNi488 = intf as ModelInterfaceGpibNi488;

                    bool isPresent = false;
                    foreach (var existingInterface in existingInterfaces)
                    {
                        ModelInterfaceGpibNi488 mX = existingInterface as ModelInterfaceGpibNi488;
                        if (mX != null)
                        {
                            if (mX.AgentName == modelInterfaceGpibNi488.AgentName && mX.IsEquivalent(modelInterfaceGpibNi488))
                            {
                                isPresent = true;
                                break;
                            }
                        }
                    }

                    if (!isPresent)
                    {
                        //Not found in model, attempt autoconfigure
                        unconfiguredList.Add(intf);
                    }
                }

                hw.UninitializeDll();
            }
            return unconfiguredList.ToArray();
        }

        public ModelElement DoVerify(ModelElement element, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            // Works on a clone that is Verified and presumed Failed, so the element stays failed
            // unless hw.VerifyElement clears Failed. With no DLL registered it stays failed. A
            // device that passes is then identified in one of three ways: copied from an
            // identified repository entry, passed because it has open sessions, or queried over
            // VISA. Any other element type gets a FailedReason.
            ModelElement returnThis = element.Clone();
            returnThis.Verified = true;
            returnThis.Failed = true; // Assume failure.

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(returnThis);
                hw.UninitializeDll();
            }

            // A failed element is returned as it stands, with nothing further set here apart from
            // the log entry.
            if (returnThis.Failed)
            {
                mLogger.LogInformation($"{returnThis.VisaName}: is not present.");
            }
            else if (returnThis is ModelInterfaceGpibNi488)
            {
                // Nothing more to verify.
            }
            else if (returnThis is ModelDeviceGpib)
            {
                // Get the device
                ModelDeviceGpib dev = returnThis as ModelDeviceGpib;

                ModelInterfaceGpibNi488 modelInterfaceGpibNi488 = null;
                // The parent is looked up in the repository from the original element, not from
                // the clone.
                ModelElement p = model.GetParent(element);
                if (p != null)
                {
                    modelInterfaceGpibNi488 = p as ModelInterfaceGpibNi488;
                }

                if (modelInterfaceGpibNi488 != null)
                {
                    dev.LastKnownParentVisaName = modelInterfaceGpibNi488.VisaName;
                    dev.LastKnownParentSiclInterfaceId = modelInterfaceGpibNi488.SiclInterfaceId;

                    // If there is already is a match on this visa name in the model, and have valid identification data,
                    // copy data from matching model device.
                    // If no valid identification data, then we should load identification.

                    bool loadIdentification = true;
                    // A repository entry with a non-empty firmware revision counts as already
                    // identified. Its identity fields are copied and any failure or warning is
                    // cleared, so no bus I/O takes place.
                    ModelDevice deviceInModel = (ModelDevice)model.FindByVisaName(dev.VisaName);
                    if (deviceInModel != null)
                    {
                        if (!string.IsNullOrEmpty(deviceInModel.FirmwareRevision))
                        {
                            loadIdentification = false;
                            dev.Failed = false;
                            dev.Manufacturer = deviceInModel.Manufacturer;
                            dev.ModelNumber = deviceInModel.ModelNumber;
                            dev.SerialNumber = deviceInModel.SerialNumber;
                            dev.FirmwareRevision = deviceInModel.FirmwareRevision;
                            dev.FailedReason = string.Empty;
                            dev.WarningReason = string.Empty;
                            dev.Warning = false;
                        }
                    }
                    else
                    {
                        mLogger.LogInformation($"{element.VisaName}:  is not yet in model");
                    }

                    // Open sessions also skip identification and count as a pass, even when no
                    // identity was copied from the repository.
                    if (dev.OpenSessionCount > 0)
                    {
                        loadIdentification = false;
                        dev.Failed = false;
                        mLogger.LogInformation($" {dev.VisaName} is verified because it has {dev.OpenSessionCount} open session(s).");
                    }

                    // With AutoIdentify off, the query is skipped and the cloned fields are kept.
                    // After a query, Failed and Warning depend only on whether FailedReason and
                    // WarningReason are non-empty. A timeout sets WarningReason rather than
                    // FailedReason.
                    if (loadIdentification && dev.AutoIdentify)
                    {
                        DeviceIdentifyingData deviceData = new DeviceIdentifyingData();
                        if (this.SynchronousIoMode)
                        {
                            GetDeviceAttributes(dev, deviceData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(dev, deviceData, this.AsynchronousIoTimeoutMilliseconds);
                        }
                        dev.Manufacturer = deviceData.Manufacturer;
                        dev.ModelNumber = deviceData.ModelNumber;
                        dev.SerialNumber = deviceData.SerialNumber;
                        dev.FirmwareRevision = deviceData.FirmwareRevision;
                        dev.FailedReason = deviceData.FailedReason;
                        dev.WarningReason = deviceData.WarningReason;
                        dev.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        dev.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);
                    }
                }
                else
                {
                    mLogger.LogInformation($"{element.VisaName}:  no parent interface");
                    dev.Failed = true;
                    dev.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                returnThis.FailedReason = "This is not a valid element for this agent.";
                mLogger.LogError(returnThis.FailedReason);
            }

            return returnThis;
        }
        /// <summary>
        /// Runs GetDeviceAttributes on a background thread and waits at most timeoutMs for it. If
        /// the wait runs out, the thread is left running and WarningReason is set; being a
        /// background thread, it does not keep the process alive. The elapsed time is then logged
        /// together with the IDN string, or with the failure and any warning.
        /// </summary>
        private void GetDeviceAttributesTimed(ModelDeviceGpib specificDevice, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            string logicalName = specificDevice.VisaName;
            Thread deviceDataTimedTransaction = new Thread(() =>
            {
                try
                {
                    GetDeviceAttributes(specificDevice, deviceData);
                }
                catch (ThreadInterruptedException tie)
                {
                    deviceData.FailedReason = $"Thread interrupted while getting device attributes";
                    tie.Handle(mLogger, "");
                }
            });

            Stopwatch sw = new Stopwatch();
            sw.Restart();
            deviceDataTimedTransaction.IsBackground = true;
            deviceDataTimedTransaction.Start();
            if (!deviceDataTimedTransaction.Join(timeoutMs))
            {
                deviceData.WarningReason = $"Timeout while getting device attributes";
                mLogger.LogError($"Timeout while getting device attributes of {logicalName}");
            }

            sw.Stop();
            mLogger.LogInformation(deviceData.FailedReason == string.Empty
                ? $"{sw.ElapsedMilliseconds,5} milliseconds: {logicalName} IDN = {deviceData.IdnString}"
                : $"{sw.ElapsedMilliseconds,5} milliseconds: {logicalName} failed - {deviceData.FailedReason}");

            if (deviceData.WarningReason != string.Empty)
            {
                mLogger.LogInformation($"{sw.ElapsedMilliseconds,5} milliseconds: {logicalName} warning - {deviceData.WarningReason}");
            }
        }
        /// <summary>
        /// Opens a VISA resource manager and an instrument session through the remote client, reads
        /// and parses the identification string into deviceData, and then closes what it opened.
        /// Failures are recorded as FailedReason text rather than thrown: a failed open records the
        /// VISA status text, and an exception records its text. A device with a secondary address
        /// also opens the parent's INTFC resource and takes a shared lock, whose key is passed to
        /// the read.
        /// </summary>
        private void GetDeviceAttributes(ModelDeviceGpib specificDevice, DeviceIdentifyingData deviceData)
        {
            string functionName = "Ni488.GetDeviceAttributes";

            // Holds a failure code until the first VISA call returns its own status.
            int status = VisaConstants.VI_ERROR_IO;

            string logicalName = specificDevice.VisaName;

            try
            {
                IIORemoteClientFactory vc = mServiceProvider.GetService<IIORemoteClientFactory>();
                IIORemoteClient clnt = vc.GetRemoteKeysightVisaClient();

                // Keysight VISA must be made the master for this module.
                if (clnt != null)
                {
                    clnt.SetUseKeysightVisa(true);
                    int sesn;
                    status = clnt.ViOpenDefaultRM(out sesn);
                    // VISA status codes are negative on error and zero or positive on success or
                    // warning, so >= 0 is the success test used for every call here.
                    if (status >= 0)
                    {
                        int instr;
                        status = clnt.ViOpen(sesn, logicalName, VisaConstants.VI_NO_LOCK, 0, out instr);
                        if (status >= 0)
                        {
                            // The instrument session gets a 2000 ms timeout; the identification
                            // read below is passed its own 5000 ms timeout.
                            clnt.ViSetAttribute(instr, VisaConstants.VI_ATTR_TMO_VALUE, 2000);
                            // Local GPIB is a bus.  Attempt to lock it to prevent simultaneous identifications.
                            bool locked = false;
                            int instrIntfRsrc = 0;
                            StringBuilder intfKey = null;
                            // Only a device with a secondary address (-1 means none) locks the
                            // bus. For other devices intfKey stays null, so no lock key goes to
                            // the read.
                            if (specificDevice.SecondaryAddress != -1)
                            {
                                intfKey = new StringBuilder(256);

                                ModelInterfaceGpibNi488 pI = (ModelInterfaceGpibNi488)specificDevice.Parent;

                                // The interface resource is the parent's VISA name plus "::INTFC";
                                // for example, a parent named GPIB0 gives GPIB0::INTFC.
                                var intfRsrc = $"{pI.VisaName}::INTFC";
                                status = clnt.ViOpen(sesn, intfRsrc, VisaConstants.VI_NO_LOCK, 0, out instrIntfRsrc);
                                if (status >= 0)
                                {
                                    // Asks for a shared lock with a 5000 ms wait, and the access
                                    // key comes back in intfKey. If locking fails, the failure is
                                    // only logged and identification goes ahead unlocked.
                                    status = clnt.ViLock(instrIntfRsrc, VisaConstants.VI_SHARED_LOCK, 5000, string.Empty, ref intfKey);
                                    if (status >= 0)
                                    {
                                        locked = true;
                                    }
                                    else
                                    {
                                        mLogger.LogInformation($"{functionName}: ViLock({pI.VisaName}) ERROR: {VisaBase.StatusToString(status)}");
                                    }
                                }
                                else
                                {
                                    mLogger.LogInformation($"{functionName}: ViOpen({pI.VisaName}) ERROR: {VisaBase.StatusToString(status)}");
                                }
                            }

                            try
                            {
                                deviceData.ReadAndParseIdnStringData(clnt, instr, logicalName, sendClear: false, timeout: 5000, lockKey: intfKey);
                            }
                            catch (Exception ex)
                            {
                                deviceData.FailedReason = string.Format("threw an exception: {0}", ex);
                            }

                            // Cleanup runs in this order: the instrument session, then the unlock
                            // if the lock was taken, then the interface session whenever its
                            // handle is positive, even when the lock was refused.
                            clnt.ViClose(instr);
                            if (locked)
                            {
                                clnt.ViUnlock(instrIntfRsrc);
                            }

                            if (instrIntfRsrc > 0)
                            {
                                clnt.ViClose(instrIntfRsrc);
                            }

                            // If the instrument was identified but reported no revision, mark the revision as unknown.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer))
                            {
                                if (string.IsNullOrEmpty(deviceData.FirmwareRevision))
                                {
                                    deviceData.FirmwareRevision = "<Unknown Revision>";
                                }
                            }
                        }
                        else
                        {
                            mLogger.LogInformation($" viOpen({logicalName}) ERROR");
                            // The instrument session was never opened, so only the resource
                            // manager is closed below.
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }

                    clnt.ViClose(sesn);
                }

                vc.UngetRemoteClient(clnt);
            }
            catch (Exception ex)
            {
                deviceData.FailedReason = string.Format("threw an exception: {0}", ex);
            }
        }
        public IEnumerable<string> GetManuallyAddableDevices(ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            // We don't allow manual add.  Not applicable here.
            return new List<string>();
        }
        public IMetaDictionary GetManualAddParameters(string deviceName, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            // We don't allow manual add.  Not applicable here.
            return new MetaDictionary();
        }
        /// <summary>
        /// Chooses interface or device by a case-insensitive prefix of name, copies each
        /// string-keyed parameter into a data record built from the PersistentId parameter (empty
        /// if absent), and rebuilds the element through ReconstituteInterface or
        /// ReconstituteDevice. The parameters must therefore carry an Interface equal to the driver
        /// name and an empty or matching AgentName, or null comes back. An unknown prefix is logged
        /// and yields null.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            string interfacePrefix = "488.2 GPIB interface";
            string devicePrefix = "GPIB instrument";
            ModelElement returnThis = null;

            // Keys come back as objects; the as-casts below skip non-string keys. The PersistentId
            // key itself is copied into the record as well.
            var keys = parameters.GetDeepKeys();
            string persistentId = parameters.GetString("PersistentId", string.Empty);

            if (name.StartsWith(interfacePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord idr = new InterfaceDataRecord(persistentId);
                foreach (var key in keys)
                {
                    string x = key as string;
                    if (x != null)
                    {
                        string val = parameters.GetString(x);
                        idr.AddProperty(x, val);
                    }
                }
                returnThis = this.ReconstituteInterface(idr);
            }
            else if (name.StartsWith(devicePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                DeviceDataRecord ddr = new DeviceDataRecord(persistentId);
                foreach (var key in keys)
                {
                    string x = key as string;
                    if (x != null)
                    {
                        string val = parameters.GetString(x);
                        ddr.AddProperty(x, val);
                    }
                }
                returnThis = this.ReconstituteDevice(ddr);
            }
            else
            {
                mLogger.LogError($"Don't know how to construct '{name}'");
            }

            return returnThis;
        }

        /// <summary>
        /// Lists each GPIB NI488 interface as the prefix "488.2 GPIB interface" followed by its
        /// VISA name; for GPIB0 that gives "488.2 GPIB interface GPIB0". GetEditableParameters
        /// strips this prefix off again to find the interface. Devices are not listed.
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            var returnThese = new List<string>();

            // Interfaces!

            var interfaceElements = from e in model.GetInterfaces()
                                    where e is ModelInterfaceGpibNi488
                                    select $"{"488.2 GPIB interface"} {e.VisaName}";

            returnThese.AddRange(interfaceElements.ToList());

            return returnThese;
        }

        /// <summary>
        /// Strips the prefix and trims to recover the VISA name, looks the element up, and builds
        /// the parameter set together with the addresses already taken on that bus. An unknown
        /// prefix, or a VISA name the repository does not know, yields an empty dictionary.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editName, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            IMetaDictionary returnValue = new MetaDictionary();
            ModelInterfaceGpibNi488 modelInterface = null;

            string visaName = string.Empty;

            if (editName.StartsWith("488.2 GPIB interface", StringComparison.InvariantCultureIgnoreCase))
            {
                visaName = editName.Replace("488.2 GPIB interface", string.Empty).Trim();
                var me = model.FindByVisaName(visaName);
                if (me == null)
                {
                    return returnValue;
                }
                modelInterface = me as ModelInterfaceGpibNi488;
                var usedAddresses = GetUsedGpibAddresses(modelInterface, model);
                returnValue = ApiRepresentationGpibNi488.MakeInterfaceParameters(this, (ModelInterfaceGpibNi488)me, usedAddresses);
            }
            else
            {
                mLogger.LogError($"Don't know how to edit '{editName}'");
            }

            return returnValue;
        }

        /// <summary>
        /// Always throws, so parameter sets offered by GetEditableParameters cannot be applied
        /// through this agent.
        /// </summary>
        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            throw new NotSupportedException("Updating parameters is not supported by this agent.");
        }

        /// <summary>
        /// Deletion is handed entirely to the repository's default behavior for the named device.
        /// </summary>
        public IEnumerable<ModelElement> DeleteDevice(string name, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            return model.DefaultDeleteDevice(name);
        }

        /// <summary>
        /// Before a refresh, fetches the discovery engine and calls its AutoConfigure, passing this
        /// agent.
        /// </summary>
        public void DoPreRefresh(ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            if (mServices != null)
            {
                var engine = mServiceProvider.GetService<ConnectionExpert.Server.Framework.IInstrumentDiscoveryEngine>();
                engine.AutoConfigure(this);
            }
        }

        /// <summary>
        /// Collects the (primary, secondary) pair of each GPIB device under the interface, then
        /// adds the board's own bus address with secondary -1. Example: devices at (5,-1) and (7,2)
        /// on a board at bus address 0 give [(5,-1), (7,2), (0,-1)]. A null interface yields an
        /// empty list, and an element that is not a GPIB NI488 interface gets no board entry.
        /// </summary>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, ConnectionExpert.Server.Framework.IInstrumentRepository model)
        {
            List<Tuple<int, int>> usedAddresses = new List<Tuple<int, int>>();
            if (thisInterface == null)
            {
                return usedAddresses;
            }
            foreach (ModelElement element in model.GetChildren(thisInterface))
            {
                if (element is ModelDeviceGpib)
                {
                    ModelDeviceGpib instrument = element as ModelDeviceGpib;
                    Tuple<int, int> primarySecondary = new Tuple<int, int>(instrument.PrimaryAddress, instrument.SecondaryAddress);
                    usedAddresses.Add(primarySecondary);
                }
            }
            ModelInterfaceGpibNi488 intface = thisInterface as ModelInterfaceGpibNi488;
            if (intface != null)
            {
                Tuple<int, int> primarySecondary = new Tuple<int, int>(intface.NiBusAddress, -1);
                usedAddresses.Add(primarySecondary);
            }
            return usedAddresses;
        }
    }
}
