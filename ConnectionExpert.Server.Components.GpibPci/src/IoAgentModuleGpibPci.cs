using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using Tulip;

namespace ConnectionExpert.Server.Components.GpibPci
{
    /// <summary>
    /// Class for discovering, verifying, and configuring IO interfaces of type "GPIB-PCI".
    /// </summary>
    public class IoAgentModuleGpibPci : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IManuallyVerifyStrategy, IInterfaceAgent, IManuallyAdd, IAdvertiseMessages
    {
        private readonly IServiceCollection mServices;
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibPci).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpib).Name;
        
        /// <inheritdoc />
        public IoAgentModuleGpibPci(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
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
            mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibPci>();
            mServices = services;

            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;  //default of 10s
        }

        /// <summary>
        /// Returns the AgentID of this agent.
        /// </summary>
        /// <returns>A name for referral purposes</returns>
        public static string GetAgentId()
        {
            return "IoAgentGpibPci";
        }

        /// <summary>
        /// Used by GpibInterfaceManager.cs and ET-related code.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "io350i";
        }

        /// <summary>
        /// Provides special handling for various legacy interface agents that only support one type of VISA interface.
        /// </summary>
        /// <returns></returns>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VisaRsrcGpib);
        }

        /// <summary>
        /// Used by IOAgentManager.cs - this is where we specify the default setting for the "Export" setting.
        /// </summary>
        /// <returns>The default mEnableExportDefault.</returns>
        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Used by IOAgentManager.cs - this is where we specify the priority of the interface agent during auto-configuration.
        /// </summary>
        /// <returns>An integer, specifying the priority where larger number = higher priority. Range is 0-999.</returns>
        public static int GetAutoConfigPriority()
        {
            return 950;
        }

        /// <summary>
        /// Gets and sets whether discovery and verification occur synchronously or asynchronously.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// Gets and sets the max amount of time to wait for a response from an unresponsive instrument.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <inheritdoc />
        public override string AgentId
        {
            get
            {
                return GetAgentId();
            }
        }

        /// <inheritdoc />
        public override DiscoveryStage Stage
        {
            get
            {
                return KnownDiscoveryStages.DiscoveryLocal;
            }
        }

        /// <inheritdoc />
        public override void Initialize()
        {
            // Register an instance of the config dll wrapper
            mServices.TryAddEnumerable<IConfigDll, HwConfigGpibPci>(AgentId);
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            mServices.TryRegisterInstance<IAdvertiseMessages>(AgentId, this);
            mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, BackgroundProcessGpibPci>(AgentName);
        }

        /// <inheritdoc />
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            var list = new List<ModelElement>();
            var intf = discoveryRoot as ModelInterfaceGpibPci;
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);

            if (hw != null)
            {
                hw.InitializeDll();

                // Get all the statically defined interfaces.
                var interfaceElements = model.GetInterfaces();

                // the discovery root is typically the model root, but if this is a manual discovery where only one interface is being updated, the root passed in may be an individual interface
                if (intf == null)
                {
                    // Loop over all of the interfaces.
                    foreach (var modelInterface in interfaceElements)
                    {
                        InterfaceDoDiscovery(hw, modelInterface, model, list);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, intf, model, list);
                }

                hw.UninitializeDll();
            }

            return list;
        }

        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
        {
            var intf = modelInterface as ModelInterfaceGpibPci;

            if (intf != null)
            {
                var discoveredInterface = (ModelInterfaceGpibPci)intf.Clone();

                if (InterfaceIsPresent(hw, discoveredInterface))
                {
                    // We found an interface that matched the static definition,
                    // so we don't have to mark it Failed.
                    //
                    list.Add(discoveredInterface);

                    if (intf.SystemController)
                    {
                        FindAndUpdateDevices(hw, list, intf, model);
                    }
                    else
                    {
                        // Leave GPIB device children in the tree, and mark them failed
                        //
                        foreach (var ChildElement in model.GetDevices())
                        {
                            if (discoveredInterface.ElementIsMyChild(ChildElement))
                            {
                                // Need to add Failed children
                                var CopiedChild = (ModelDeviceGpib)ChildElement.Clone();
                                CopiedChild.Failed = true;
                                list.Add(CopiedChild);
                            }
                        }
                    }
                }
                else
                {
                    if (!modelInterface.StaticallyDefined || !modelInterface.Failed)
                    {
                        mLogger.LogInformation("{0} interface is not present.", modelInterface);
                    }

                    // In case the interface was not found, children who are
                    // currently in the tree need to be added to the list
                    // and marked as failed.
                    discoveredInterface.Failed = true;
                    list.Add(discoveredInterface);

                    foreach (var ChildElement in model.GetDevices())
                    {
                        if (discoveredInterface.ElementIsMyChild(ChildElement))
                        {
                            // Need to add Failed children
                            var CopiedChild = (ModelDeviceGpib)ChildElement.Clone();
                            CopiedChild.Failed = true;
                            list.Add(CopiedChild);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// This method searches for the devices on the given interface and applies the updates
        /// of any found devices to the update list. The method will also add any devices that
        /// are static and remove any that do not exist - if this interface is a controller.
        /// </summary>
        /// <param name="hw">The dll wrapper that we should use for interrogating things.</param>
        /// <param name="list">A list of the discovered elements that awaits a possible update.</param>
        /// <param name="interfaceElement">The interface element that we should search under.</param>
        /// <param name="model">The static model to reference.</param>
        private void FindAndUpdateDevices(
            IConfigDll hw, 
            List<ModelElement> list, 
            ModelInterface interfaceElement, 
            IInstrumentRepository model)
        {
            var staticDeviceList = new List<ModelDeviceGpib>();

            // Create a list of the children that are statically defined.
            //
            foreach (var child in model.GetChildren(interfaceElement))
            {
                var device = child as ModelDeviceGpib;

                if (device != null)
                {
                    var cloned = (ModelDeviceGpib)device.Clone();
                    staticDeviceList.Add(cloned);
                }
            }

            // Before we go searching the bus for the devices, see if we
            // need to look for a device that's not statically defined.
            //
            List<ModelDevice> availableList;
            
            if (interfaceElement.AutoDiscoverDevices)
            {
                availableList = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                availableList = new List<ModelDevice>(staticDeviceList);
            }

            // Search the list for the static elements.
            //
            foreach (var staticDevice in staticDeviceList)
            {
                ModelDevice matchedDevice = null;

                foreach (var availableDevice in availableList)
                {
                    if (availableDevice.IsEquivalent(staticDevice))
                    {
                        // This device is on the bus, and matches the record in the
                        // static store, so update the device's.
                        //
                        var updatedDevice = (ModelDeviceGpib)staticDevice.Clone();

                        if (interfaceElement.AutoDiscoverDevices)
                        {
                            // Is this a statically defined element we're free to
                            // update based on what we found?
                            //
                            if (!availableDevice.IsSameState(staticDevice))
                            {
                                updatedDevice.Verified = false;
                                updatedDevice.Failed = false;

                                // If a device was marked deleted it doesn't appear in the static list,
                                // so we have to set this explicitly.
                                //
                                updatedDevice.Deleted = false;

                                // GBTLCE00003095: Adding this property clears a preexisting
                                //                 incorrect VISA address.
                                //
                                updatedDevice.VisaName = availableDevice.VisaName;
                                updatedDevice.SiclAddress = availableDevice.SiclAddress;
                            }

                            list.Add(updatedDevice);
                        }

                        matchedDevice = availableDevice;
                        break;
                    }
                }

                if (matchedDevice == null)
                {
                    // A device that's not on the bus.
                    //
                    var updatedDevice = (ModelDeviceGpib)staticDevice.Clone();
                    updatedDevice.Failed = true;
                    
                    updatedDevice.VisaName = updatedDevice.BuildVisaAddress();
                    updatedDevice.SiclAddress = updatedDevice.BuildSiclAddress();
                                                   
                    list.Add(updatedDevice);
                }
                else
                {
                    // Remove what we've processed from the list of available
                    // matches.
                    //
                    availableList.Remove(matchedDevice);
                }
            }

            // Now we've got a bunch of elements left over that represent GPIB
            // devices that we're not statically defined, so we should add 
            // them to the list.
            //
            foreach (var available in availableList)
            {
                available.ParentId = interfaceElement.PersistentId;
                available.AgentName = interfaceElement.AgentName;
                available.Parent = interfaceElement;

                mLogger.LogInformation(string.Format("{0} is new", available));

                list.Add(available);
            }
        }
      
        /// <summary>
        /// Checks to see if the given interface exists on the GPIB channel.
        /// </summary>
        /// <param name="hw">The dll wrapper that we should use for interrogating things.</param>
        /// <param name="modelInterface">A model interface that we're interfacing.</param>
        /// <returns>True if the interface is present on the GPIB bus.</returns>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool found = false;
            var availableInterfaces = hw.GetAvailableInterfaces();
            var gpiInterfaceToMatch = modelInterface as ModelInterfaceGpibPci;

            foreach (var candidate in availableInterfaces)
            {
                if (modelInterface.AgentName == candidate.AgentName)
                {
                    var gpibCandidate = candidate as ModelInterfaceGpibPci;

                    // Match the manufacturer's parameters.
                    //
                    if (gpibCandidate != null
                        && gpiInterfaceToMatch != null
                        && gpibCandidate.IsEquivalent(gpiInterfaceToMatch))
                    {
                        // Found it.
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }

        /// <inheritdoc />
        public string AgentName
        {
            get
            {
                return GetAgentId();
            }
        }

        /// <inheritdoc />
        public string VisaIntfaceType
        {
            get
            {
                return GetVisaIntfTypeString();
            }
        }

        /// <inheritdoc />
        public bool EnableExportDefault
        {
            get
            {
                return GetEnableExportDefault();
            }
        }

        /// <inheritdoc />
        public int AutoConfigurePriority
        {
            get
            {
                return GetAutoConfigPriority();
            }
        }

        /// <inheritdoc />
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            var parameter = raw.GetString("Interface");
            var classification = raw.GetString("AgentName");
            raw.GetString("VisaAddress").ToUpper();

            if (classification == string.Empty)
            {
                classification = this.AgentId;
            }

            bool intfcFound = false;

            if (classification == this.AgentId)
            {
                if (parameter == GetTulipDriverName() || parameter == "ag350i")
                {
                    intfcFound = true;
                }
            }

            return intfcFound;
        }

        /// <inheritdoc />
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            var parameter = raw.GetString("AgentName");
            var type = raw.GetString("RecordType");
            var visa = raw.GetString("VisaAddress").ToUpper();

            if (parameter == string.Empty)
            {
                parameter = AgentId;
            }

            // Check for the parameter GPIB string.
            bool devFound = false;

            if (parameter == AgentId && type == _handledDeviceTypeName)
            {
                if (!visa.Contains("VISAINTFRSRC"))
                {
                    devFound = true;
                }
            }

            return devFound;
        }

        /// <inheritdoc />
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

            ModelInterfaceGpibPci newIntfc = new ModelInterfaceGpibPci();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, newIntfc);

            newIntfc.TulipDriverName = GetTulipDriverName();
            newIntfc.PNPvid = raw.GetInt("PNPvid");
            newIntfc.PNPmodel = raw.GetInt("PNPmodel");
            newIntfc.PNPsecId = raw.GetInt("PNPsecId");
            newIntfc.PNPprefix = raw.GetInt("PNPprefix");
            newIntfc.PNPsn = raw.GetUInt("PNPsn");
            newIntfc.SerialNumber = newIntfc.GetInterfaceSerialNumber();
            newIntfc.ModelNumber = newIntfc.GetInterfaceModelNumber();

            newIntfc.BusAddress = raw.GetInt("BusAddr");
            newIntfc.SystemController = raw.GetBool("SysCtl");

            newIntfc.AtnDelay = raw.GetInt("ATNDelay");

            ExtractKeysight488InterfacePropertiesFromNVPairs(raw, newIntfc);

            // Since we're reconstituting this from static data, we're going to clear the dirty bit
            newIntfc.Dirty = false;

            return newIntfc;
        }

        /// <inheritdoc />
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstitute(raw))
            {
                return null;
            }
                
            var resDevice = new ModelDeviceGpib(GetAgentId());

            ExtractCommonDevicePropertiesFromNVPairs(raw, resDevice);

            resDevice.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            resDevice.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);
            if (resDevice.PrimaryAddress == -1)
            {
                VisaInfo visaInfo = new VisaInfo(raw.GetString("VisaAddress"));
                resDevice.PrimaryAddress = visaInfo.GetNumericParam(0, -1);
                resDevice.SecondaryAddress = visaInfo.GetNumericParam(1, -1);
            }

            return resDevice;
        }

        /// <inheritdoc />
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            InterfaceDataRecord resIntfc = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, resIntfc);

                resIntfc.AddProperty("AgentName", AgentId);
                resIntfc.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            var pciIntfc = intfc as ModelInterfaceGpibPci;

            if (pciIntfc != null)
            {
                resIntfc.AddProperty("PNPvid", pciIntfc.PNPvid.ToString());
                resIntfc.AddProperty("PNPmodel", pciIntfc.PNPmodel.ToString());
                resIntfc.AddProperty("PNPsecId", pciIntfc.PNPsecId.ToString());
                resIntfc.AddProperty("PNPprefix", pciIntfc.PNPprefix.ToString());
                resIntfc.AddProperty("PNPsn", pciIntfc.PNPsn.ToString());

                resIntfc.AddProperty("BusAddr", pciIntfc.BusAddress.ToString());
                resIntfc.AddProperty("SysCtl", pciIntfc.SystemController.ToString());
                if (!pciIntfc.AtnDelay.Equals(0))
                {
                   resIntfc.AddProperty("ATNDelay", pciIntfc.AtnDelay.ToString());
                }

                AddKeysight488InterfacePropertiesAsNVPairs(resIntfc, pciIntfc);

                // Legacy for discovery web service
                resIntfc.AddProperty("SupportsIntfc", true.ToString());

                // Legacy for discovery web service
                resIntfc.AddProperty("InterfaceModelNumber", pciIntfc.ModelNumber);

                // Legacy for discovery web service
                resIntfc.AddProperty("InterfaceSerialNumber", pciIntfc.SerialNumber);
            }

            return resIntfc;
        }

        /// <inheritdoc />
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var resDevice = new DeviceDataRecord(device.ParentId);
                                
            // Note that cast is necessary because we're accessing subclass-specific methods and properties.
            if (device is ModelDeviceGpib)
            {
                AddCommonDevicePropertiesAsNVPairs(device, resDevice);
                resDevice.AddProperty("AgentName", AgentId);

                var gpibDevice = device as ModelDeviceGpib;
                if (gpibDevice != null)
                {
                    resDevice.AddProperty("PrimaryAddress", gpibDevice.PrimaryAddress.ToString());
                    resDevice.AddProperty("SecondaryAddress", gpibDevice.SecondaryAddress.ToString());
                }
            }

            return resDevice;
        }

        /// <inheritdoc />
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            var res = new List<ModelInterface>();
            var staticInterfaces = GetStaticallyDefinedInterfaces();

            // Find any unconfigured interface and the matching statically defined interface.
            // Note: Instrument will be stopped during this time.
            //
            List<ModelInterface> unconfiguredInterfaces = new List<ModelInterface>();  // unconfigured interface on the system
            List<int> matchedStaticallyDefinedIndexes = new List<int>();  // matching statically defined interface index
                                                                          // Set to -1 if not found
            ScanUnconfiguredInterfaces(model, unconfiguredInterfaces, matchedStaticallyDefinedIndexes);

            for (int unconfiguredIdx = 0; unconfiguredIdx < unconfiguredInterfaces.Count; unconfiguredIdx++)
            {
                var unconfiguredIntf = unconfiguredInterfaces[unconfiguredIdx] as ModelInterfaceGpibPci;
                int matchedStaticIdx = matchedStaticallyDefinedIndexes[unconfiguredIdx];

                if (matchedStaticIdx < 0)
                {
                    // No matching statically defined interface
                    // Use default values
                    unconfiguredIntf.LogicalUnit = "7";
                    unconfiguredIntf.VisaInterfaceId = "GPIB0";
                    unconfiguredIntf.SiclInterfaceId = "gpib0";
                }
                else
                {
                    var matchedStaticIntf = staticInterfaces[matchedStaticIdx] as ModelInterfaceGpibPci;

                    unconfiguredIntf.LogicalUnit = matchedStaticIntf.LogicalUnit;
                    unconfiguredIntf.VisaInterfaceId = matchedStaticIntf.VisaInterfaceId;
                    unconfiguredIntf.SiclInterfaceId = matchedStaticIntf.SiclInterfaceId;
                    unconfiguredIntf.Hidden = matchedStaticIntf.Hidden;
                    unconfiguredIntf.DeviceDiscoveryEnabled = matchedStaticIntf.DeviceDiscoveryEnabled;
                    unconfiguredIntf.SystemController = matchedStaticIntf.SystemController;
                    unconfiguredIntf.StaticallyDefined = matchedStaticIntf.StaticallyDefined;
                    unconfiguredIntf.AutoDiscoverDevices = matchedStaticIntf.AutoDiscoverDevices;
                    if (!matchedStaticIntf.AtnDelay.Equals(0))
                    {
                        unconfiguredIntf.AtnDelay = matchedStaticIntf.AtnDelay;
                    }
                }

                unconfiguredIntf.Dirty = true;

                res.Add(unconfiguredIntf);
            }

            mLogger.LogDebug("returned count = {0}", res.Count);
            foreach (var elt in res)
            {
                mLogger.LogDebug("interface {0} (sn={1})", elt, (elt as ModelInterfaceGpibPci).PNPsn);
            }

            return res;
        }

        /// <summary>
        /// Get a list of unconfigured GPIB interfaces that are available on the system.
        /// Also determine a matching statically defined interface (mastering file) for each unconfigured interface.
        /// </summary> 
        /// <param name="model">The static model to reference.</param>
        /// <param name="interfaceList">This method populates this list of unconfigured interfaces.</param>
        /// <param name="matchedStaticallyDefinedIndexList">A list that this method will populate with the corresponding
        ///     indexes of the matching GPIB interfaces in mastering file.
        ///     Note that the list will contain -1 if a GPIB interface does not have a matching entry in mastering file.
        ///     The element indexes are "sync'd to" the ones in interfaceList.
        ///     Thus the element at location 0 in matchedStaticallyDefinedIndexList is the matching statically defined
        ///     index for the element in location 0 in interfaceList.</param>
        private void ScanUnconfiguredInterfaces(IInstrumentRepository model, 
            List<ModelInterface> interfaceList, List<int> matchedStaticallyDefinedIndexList)
        {
            if (model == null)
            {
                return;
            }

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw == null)
            {
                return;
            }

            hw.InitializeDll();
                        
            // Get all the interface elements that we know about (configured).
            var configuredInterfaceElements = model.GetInterfaces();

            // Get all the interfaces (both configured and unconfigured) that are currently present on the system.
            var systemInterfaceElements = hw.GetAvailableInterfaces();

            // Get all the statically defined interfaces from mastering file.
            var staticallyDefinedInterfaces = GetStaticallyDefinedInterfaces();

            // Translate to unconfigured list
            bool hasStaticTypeMatch = false;
            foreach (var intf in systemInterfaceElements)
            {
                var systemIntf = intf as ModelInterfaceGpibPci;

                // For each statically defined interface, see if it's actually on the system
                var matchedStaticIdx = MatchStaticallyDefinedInterfaceIndex(systemIntf, staticallyDefinedInterfaces);
                if (matchedStaticIdx >= 0)
                {
                    hasStaticTypeMatch = true;
                    staticallyDefinedInterfaces[matchedStaticIdx] = null;  // mark this static interface used
                }

                if (!CheckWithConfiguredInterfaces(systemIntf, configuredInterfaceElements, matchedStaticIdx))
                {
                    // discovered new unconfigured interface
                    mLogger.LogInformation(string.Format("adding vid={0}, model={1}, sn={2}", 
                        systemIntf.PNPvid, systemIntf.PNPmodel, systemIntf.PNPsn));
                    interfaceList.Add(intf);
                    matchedStaticallyDefinedIndexList.Add(matchedStaticIdx);
                }
            }

            // If the system only has one GPIB-PCInstr and it's type doesn't match the statically defined type...
            if (staticallyDefinedInterfaces.Count == 1 && !hasStaticTypeMatch
                && systemInterfaceElements.Count() > 0)
            {
                // Promote the 1st available interface to statically defined
                // (pushing updated info to persistent store so next time will already be updated).
                //
                ModelInterfaceGpibPci unconfiguredIntf;
                if (interfaceList.Count > 0)
                {
                    unconfiguredIntf = interfaceList[0] as ModelInterfaceGpibPci;
                    matchedStaticallyDefinedIndexList[0] = 0;
                }
                else
                {
                    // Seems unlikely to ever arrive here (since 1 or more interface exists at this point),
                    // but add logic anyway for completeness' sake.
                    unconfiguredIntf = systemInterfaceElements.FirstOrDefault() as ModelInterfaceGpibPci;
                    interfaceList.Add(unconfiguredIntf);
                    matchedStaticallyDefinedIndexList.Add(0);
                }
                CheckWithConfiguredInterfaces(unconfiguredIntf, configuredInterfaceElements, 0);
                mLogger.LogInformation(string.Format(
                    "{0}: WARNING! Set 1st GPIB interface {1} (sn={2}) as statically defined due to mismatch",
                    "GpibPci.ScanUnconfiguredInterfaces", unconfiguredIntf, unconfiguredIntf.PNPsn));
            }

            hw.UninitializeDll();
        }

        /// <summary>
        /// Check that the discovered GPIB interface doesn't conflict with the interfaces known by CX.
        ///
        /// Use VID/model/SN to see if the discovered is in the configuration already.
        /// If it is, replaces the contents of the discovered parameter with newly built interface object
        /// because sometimes the VISA interface alias gets current at the instrument server.
        /// </summary>
        /// <param name="intf">The discovered interface.</param>
        /// <param name="configuredInterfaceElements">The interface elements stored in CX's IO collection.</param>
        /// <param name="matchedStaticallyDefinedIndex">The index for the discovered interface in the mastering file.
        ///     -1 if the interface is "dynamic" one.</param>
        /// <returns>True if the discovered interface is in the configuration.
        ///          False if the interface is new.</returns>
        private bool CheckWithConfiguredInterfaces(ModelInterfaceGpibPci intf,
            IEnumerable<ModelElement> configuredInterfaceElements, int matchedStaticallyDefinedIndex)
        {
            #region isInConfig
            bool isInConfig = false;

            // For each configured interface, see if this unconfigured interface is already included.            
            foreach (var cfgIntfElt in configuredInterfaceElements)
            {
                var cfgIntf = cfgIntfElt as ModelInterfaceGpibPci;

                // Check if the configured instance is equivalent to this discovered interface.
                //
                if (cfgIntf != null && cfgIntf.AgentName == intf.AgentName)
                {
                    if (cfgIntf.IsEquivalent(intf))
                    {
                        isInConfig = true;
                        if (matchedStaticallyDefinedIndex < 0)
                        {
                            // Discovered interface is already known, and not statically defined
                            // so break out of the loop to return isInConfig=true.
                            // No updates are required.
                            break;
                        }

                        //
                        // Discovered interface is statically defined, so we need to
                        // check that the VID is up to date in the instance in static data.
                        //
                        // If the matching statically defined instance doesn't match the current device,
                        // - the cfgIntf instance IS NOT updated in the static data because it's statically defined
                        //   and can't be updated like the dynamic kind can.
                        // - intf instance from the system needs to be updated, however, because it's
                        //   an instance of the subclass that we modify at runtime to update the VISA alias.
                        //   We can't support updateable VISA aliases if the updated value isn't propagated
                        //   here (must be done irrespective of whether it's statically defined in the mastering file!)
                        //
                        mLogger.LogInformation(string.Format("re-configuring vid={0}, model={1}, sn={2}",
                        intf.PNPvid, intf.PNPmodel, intf.PNPsn));

                        // Update all static properties of the discovered instance with those in static data.
                        cfgIntf.CopyTo(intf);

                        // We intentionally overwrite the pci interface, which automatically
                        // updates the mVisaAlias because GetInterfaceId looks that up.
                        isInConfig = false;  // This is a cheat: we want to updated static data even though
                                             // its not truly a new interface (due to mVisaAlias)
                        break;
                    }
                }
            }
            #endregion

            return isInConfig;
        }

        /// <summary>
        /// Match an unconfigured interface with a statically defined instance.
        /// </summary>
        /// <param name="unconfiguredInterface">An unconfigured interface.</param>
        /// <param name="staticallyDefinedInterfaces">A list of statically defined interfaces.</param>
        /// <returns>Statically defined interface if found. -1 if not found.</returns>

        private int MatchStaticallyDefinedInterfaceIndex(ModelInterface unconfiguredInterface,
            List<ModelInterface> staticallyDefinedInterfaces)
        {
            int matchIdx = -1;

            // Check if the unconfigured interface matches any of the statically defined interfaces.
            // Unconfigured interfaces will match only one or no statically defined one.
            //
            var unconfiguredGpibInterface = unconfiguredInterface as ModelInterfaceGpibPci;
            for (int staticIdx = 0; staticIdx < staticallyDefinedInterfaces.Count; staticIdx++)
            {
                if (unconfiguredGpibInterface.IsEquivalent(staticallyDefinedInterfaces[staticIdx]))
                {
                    matchIdx = staticIdx;
                    break;
                }
            }
            return matchIdx;
        }

        private List<ModelInterface> GetStaticallyDefinedInterfaces()
        {
            List<ModelInterface> staticInterfaces;

            // Get all the statically defined interfaces.
            var interfaceConfigService = mServiceProvider.GetService<IDeviceIoConfig>();
            if (interfaceConfigService != null && interfaceConfigService.ConfigFileExists)
            {
                staticInterfaces = interfaceConfigService.GetGpibPciInterfaces();
            }
            else
            {
                staticInterfaces = new List<ModelInterface>();
            }

            return staticInterfaces;
        }
        
        /// <inheritdoc />
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            var res = element.Clone();
            res.Verified = true;
            res.Failed = true;

            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);

            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(res);
                hw.UninitializeDll();
            }

            if (res.Failed)
            {
                if (mLogger != null && (!element.StaticallyDefined || !element.Failed))
                {
                    mLogger.LogInformation(string.Format("{0} is not present.", res.VisaName));
                }
            }
            else
            {
                if (res is ModelInterfaceGpibPci)
                {
                    var iFace = model.Find(res);
                    if (iFace != null && !iFace.IsSameState(res))
                    {
                        //we have to override the one found in the database with the PCI version structure attached to the LocalIo
                        hw.InitializeDll();
                        hw.UpdateHardwareParameters(iFace, res);
                        hw.UninitializeDll();
                    }
                }
                else if (res is ModelDeviceGpib)
                {
                    var resDevice = res as ModelDeviceGpib;

                    ModelInterfaceGpibPci iFace = null;
                    var parent = model.GetParent(element);
                    if (parent != null)
                    {
                        iFace = parent as ModelInterfaceGpibPci;
                    }

                    if (iFace != null)
                    {
                        resDevice.LastKnownParentVisaName = iFace.VisaName;
                        resDevice.LastKnownParentSiclInterfaceId = iFace.SiclInterfaceId;
                        
                        // Verify should not update the data.
                        //
                        bool updateThisObject = true;

                        var earlierModelDevice = (ModelDevice)model.FindByVisaName(resDevice.VisaName);
                        var earlierDevice = earlierModelDevice as ModelDeviceGpib;
                        if (earlierModelDevice != null && !earlierModelDevice.Failed && !string.IsNullOrEmpty(earlierModelDevice.FirmwareRevision))
                        {
                            
                            if (earlierModelDevice.Manufacturer == "<Unknown Manufacturer>")
                            {
                                // IDN failed when this was discovered, when we know IDN
                                // will succeed at verify time and the device will be unflagged as failed
                                if (earlierDevice.IdnFailCount > 1)
                                {
                                    updateThisObject = false;
                                    resDevice.Failed = false;
                                    resDevice.Warning = false;
                                    resDevice.FailedReason = string.Empty;
                                    resDevice.WarningReason = string.Empty;
                                    resDevice.AutoIdentify = false;
                                    resDevice.Manufacturer = earlierModelDevice.Manufacturer;
                                    resDevice.ModelNumber = earlierModelDevice.ModelNumber;
                                    resDevice.SerialNumber = earlierModelDevice.SerialNumber;
                                    resDevice.FirmwareRevision = earlierModelDevice.FirmwareRevision;
                                }
                            }
                            else
                            {
                                updateThisObject = false;
                                // Just copy the earlier IDN information
                                resDevice.Failed = false;
                                resDevice.Warning = false;
                                resDevice.FailedReason = string.Empty;
                                resDevice.WarningReason = string.Empty;
                                // GBTLCE00008956 this logic is not resilient against generic instruments
                                // having manufacturer and model number already promoted in the static definition,
                                // so let the 'new' static data update the static elements
                                if (string.IsNullOrEmpty(resDevice.Manufacturer)
                                    || string.IsNullOrEmpty(resDevice.ModelNumber))
                                {
                                    resDevice.Manufacturer = earlierModelDevice.Manufacturer;
                                    resDevice.ModelNumber = earlierModelDevice.ModelNumber;
                                    resDevice.SerialNumber = earlierModelDevice.SerialNumber;
                                    resDevice.FirmwareRevision = earlierModelDevice.FirmwareRevision;
                                }
                            }
                        }
                        
                        if (resDevice.OpenSessionCount > 0)
                        {
                            updateThisObject = false;
                            resDevice.Failed = false;
                            mLogger.LogInformation(string.Format("{0} is verified because it has {1} open session(s).",
                                resDevice.VisaName, resDevice.OpenSessionCount));
                        }

                        if ((updateThisObject || resDevice.IsManuallyVerify) && resDevice.AutoIdentify)
                        {
                            var deviceIdentify = new DeviceIdentifyingData();
                            // add the elements from the resource
                            if (SynchronousIoMode)
                            {
                                GetDeviceAttributes(resDevice.VisaName, deviceIdentify);
                            }
                            else
                            {
                                GetDeviceAttributesTimed(resDevice.VisaName, deviceIdentify, AsynchronousIoTimeoutMilliseconds);
                            }

                            resDevice.FailedReason = deviceIdentify.FailedReason;
                            resDevice.WarningReason = deviceIdentify.WarningReason;
                            resDevice.Failed = !string.IsNullOrEmpty(deviceIdentify.FailedReason);
                            resDevice.Warning = !string.IsNullOrEmpty(deviceIdentify.WarningReason);

                            if (!resDevice.Failed && !resDevice.Warning)
                            {
                                resDevice.Manufacturer = deviceIdentify.Manufacturer;
                                resDevice.ModelNumber = deviceIdentify.ModelNumber;
                                resDevice.SerialNumber = deviceIdentify.SerialNumber;
                                resDevice.FirmwareRevision = deviceIdentify.FirmwareRevision;
                            }
                            else
                            {
                                resDevice.Manufacturer = "<Unknown Manufacturer>";
                                resDevice.ModelNumber = "<Unknown Model>";
                                if (earlierDevice == null || earlierDevice.IdnFailCount == 0)
                                {
                                    resDevice.SerialNumber = Guid.NewGuid().ToString();
                                }
                                resDevice.IdnFailCount++;
                                resDevice.FirmwareRevision = "<Unknown Revision>";
                                resDevice.FailedReason = string.Empty;
                                resDevice.WarningReason = string.Empty;
                                resDevice.Failed = false;
                                resDevice.Warning = false;
                            }
                        }
                    }
                    else
                    {
                        resDevice.Failed = true;
                        resDevice.FailedReason = "No parent interface was found for this device.";
                    }
                }
                else
                {
                    res.FailedReason = "This is not a valid element for this agent.";
                    mLogger.LogError(res.FailedReason);
                }
            }
                        
            // Apply mitigations
            if (res is ModelDevice)
            {
                var mitigator = mServiceProvider.GetService<IMitigationAdapter>();
                if (mitigator != null)
                {
                    mitigator.ApplyMitigations(res as ModelDevice);
                }
            }

            return res;
        }

        private void GetDeviceAttributesTimed(
            string visaAddress,
            DeviceIdentifyingData deviceData,
            int timeoutMs)
        {
            // We're making this a background thread so all the threads will quit when the main thread dies
            Thread thread = new Thread(
                () =>   // anonymous delegate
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

                    return;
                });   // anonymous delegate

            // start the timer
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();

            // Set the thread to background
            thread.IsBackground = true;
            thread.Start();

            // Wait either for device to respond or max thread time
            if (!thread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                mLogger.LogError(string.Format("Timeout while getting device attributes of {0}", visaAddress));
            }

            stopwatch.Stop();

            if (deviceData.FailedReason == string.Empty)
            {
                mLogger.LogInformation(string.Format("{0,5} milliseconds: {1} IDN = {2}", stopwatch.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
            }
            else
            {
                mLogger.LogInformation(string.Format("{0,5} milliseconds: {1} failed - {2}", stopwatch.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
            }

            if (deviceData.WarningReason != string.Empty)
            {
                mLogger.LogInformation(string.Format("{0,5} milliseconds: {1} warning - {2}", stopwatch.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }
        }

        private void GetDeviceAttributes(
            string visaAddress,
            DeviceIdentifyingData deviceData)
        {
            try
            {
                var iorcFact = mServiceProvider.GetService<IIORemoteClientFactory>();
                var iorc = iorcFact.GetRemoteKeysightVisaClient();

                if (iorc != null)
                {
                    // We want to find just one type of interface, so we have to use the Keysight VISA impl
                    // Note that we must instantiate a Keysight VISA visa IO object because the return values
                    // have significance on the native side.
                    //
                    iorc.SetUseKeysightVisa(true);

                    int status = VisaConstants.VI_ERROR_IO;
                    int session;

                    // This will fail here if the requested interface adapter is not installed.
                    //
                    status = iorc.ViOpenDefaultRM(out session);

                    if (status >= VisaConstants.VI_SUCCESS)
                    {
                        int device;

                        status = iorc.ViOpen(session, visaAddress, VisaConstants.VI_NULL, 0, out device);

                        if (status >= VisaConstants.VI_SUCCESS)
                        {
                            // Set the I/O timeout to something sane.
                            iorc.ViSetAttribute(device, VisaConstants.VI_ATTR_TMO_VALUE, 2000);

                            try
                            {
                                deviceData.ReadAndParseIdnStringData(iorc, device, visaAddress);
                            }
                            catch (Exception e)
                            {
                                deviceData.FailedReason = string.Format("threw an exception: {0}", e);
                            }
                            
                            iorc.ViClose(device);

                            if (!string.IsNullOrEmpty(deviceData.Manufacturer)
                                && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = "<Unknown Revision>";
                            }
                        }
                        else
                        {
                            mLogger.LogInformation(string.Format("viOpen({0}) ERROR", visaAddress));
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }

                    iorc.ViClose(session);
                }
                
                iorcFact.UngetRemoteClient(iorc);
            }
            catch (Exception e)
            {
                deviceData.FailedReason = string.Format("threw an exception: {0}", e);
            }
        }

        /// <inheritdoc />
        public ModelElement DoManuallyVerify(ModelElement element, IInstrumentRepository model)
        {
            if (element is ModelDeviceGpib)
            {
                (element as ModelDeviceGpib).IsManuallyVerify = true;
            }

            return DoVerify(element, model);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            // This agent supports only model interface
            //
            return new List<string>();
        }

        /// <inheritdoc />
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            return new MetaDictionary();
        }

        /// <inheritdoc />
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            const string interfacePrefix = "GPIB-PCI interface";
            const string devicePrefix = "GPIB instrument";
            ModelElement fromDoc = null;

            IEnumerable keyList = parameters.GetDeepKeys();
            string id = parameters.GetString("PersistentId", string.Empty);

            if (name.StartsWith(interfacePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord rec = new InterfaceDataRecord(id);

                foreach (var key in keyList)
                {
                    var keyString = key as string;
                    if (keyString != null)
                    {
                        string value = parameters.GetString(keyString);
                        rec.AddProperty(keyString, value);
                    }
                }

                fromDoc = ReconstituteInterface(rec);
            }
            else if (name.StartsWith(devicePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                DeviceDataRecord rec = new DeviceDataRecord(id);

                foreach (var key in keyList)
                {
                    var keyString = key as string;
                    if (keyString != null)
                    {
                        string value = parameters.GetString(keyString);
                        rec.AddProperty(keyString, value);
                    }
                }

                fromDoc = ReconstituteDevice(rec);
            }

            return fromDoc;
        }

        /// <inheritdoc />
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            List<string> list = new List<string>();

            List<string> interfaces = model.GetInterfaces().Where(e => e is ModelInterfaceGpibPci).Select(e => string.Format("{0} {1}", "GPIB-PCI interface", e.VisaName)).ToList();

            list.AddRange(interfaces);

            return list;
        }

        /// <inheritdoc />
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary retVal = new MetaDictionary();
            ConnectionExpert.Server.Framework.ModelInterface iface = null;
            string elementId = string.Empty;

            // Check for the parameter interface string
            if (editName.StartsWith("GPIB-PCI interface", StringComparison.InvariantCultureIgnoreCase))
            {
                elementId = editName.Replace("GPIB-PCI interface", string.Empty).Trim();
                var baseElement = model.FindByVisaName(elementId);
                if (baseElement == null)
                {
                    return retVal;
                }

                // cast to the GPIB-PCI version of an interface
                iface = baseElement as ModelInterfaceGpibPci;
                var addrsInUse = GetUsedGpibAddresses(iface, model);
                retVal = ApiRepresentationGpibPci.MakeInterfaceParameters(this, (ModelInterfaceGpibPci)baseElement, addrsInUse);

                IMitigationAdapter mitigator = mServiceProvider.GetService<IMitigationAdapter>();

                bool shouldAutoPoll = true;
                if (mitigator.IsMitigationRequired(iface as ModelElement, "Mitigation_GpibAutoScanDisabled_Id"))
                {
                    shouldAutoPoll = false;
                }

                retVal["DefaultAutoPolState"] = shouldAutoPoll;
                retVal["LockedByInstrument"] = (baseElement.StaticallyDefined && baseElement.Failed);
            }
            else
            {
                mLogger.LogError(string.Format("Don't know how to edit '{0}'", editName));
            }

            return retVal;
        }

        /// <inheritdoc />
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            // For GPIB PCI Interfaces, first, we will delete the device's children.  Second, we will do a default delete.
            List<ModelElement> allModified = new List<ModelElement>();
            IEnumerable<ModelElement> childrenDeletedList = model.DeleteChildren(name);
            IEnumerable<ModelElement> defaultDeletedList = model.DefaultDeleteDevice(name);

            if (childrenDeletedList != null)
            {
                allModified.AddRange(childrenDeletedList);
            }

            allModified.AddRange(defaultDeletedList);

            return allModified;
        }

        /// <inheritdoc />
        public IEnumerable<MessageRecord> GetAnnouncements(IInstrumentRepository model)
        {
            var elements = model.GetElementsForAgent(AgentId);
            List<MessageRecord> output = new List<MessageRecord>();
            foreach (ModelElement element in elements)
            {
                if (element is ModelDeviceGpib)
                {
                    var list = element.MitigationMessages.GetAllMessages();
                    var ones = list.Where(r => r.MessageId == "Mitigation_GpibAutoScanDisabled_Id");
                    if (ones.Count() > 1)
                    {
                        var firstOne = ones.First();
                        var rec = new MessageRecord(firstOne.MessageId, "Mitigation_MultipleGpibAutoScanDisabled_Format");
                        rec.Context = firstOne.Context;
                        rec.Parameters.AddRange(firstOne.Parameters);
                        output.Add(rec);

                        var others = list.Where(r => r.MessageId != "Mitigation_GpibAutoScanDisabled_Id");
                        output.AddRange(others);
                    }
                    else
                    {
                        output.AddRange(list);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Gets a list of the addresses that are being used by all the children of the given interface.
        /// We can get the interface parameters from Tulip, but we can't find out theaddresses that are already in use.
        /// This function tries to do that.
        /// </summary>
        /// <param name="thisInterface">The interface to scan for addresses in use.</param>
        /// <param name="model">The static model to reference.</param>
        /// <returns>A list of tuples indicating the addresses in the form primary/secondary.</returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, IInstrumentRepository model)
        {
            List<Tuple<int, int>> list = new List<Tuple<int, int>>();

            if (thisInterface == null)
            {
                return list;
            }

            foreach (var child in model.GetChildren(thisInterface))
            {
                if (child is ModelDeviceGpib)
                {
                    var device = child as ModelDeviceGpib;
                    var alreadyUsed = new Tuple<int, int>(device.PrimaryAddress, device.SecondaryAddress);
                    list.Add(alreadyUsed);
                }
            }

            var interfacePci = thisInterface as ModelInterfaceGpibPci;
            if (interfacePci != null)
            {
                var itsOwn = new Tuple<int, int>(interfacePci.BusAddress, -1);
                list.Add(itsOwn);
            }

            return list;
        }

        private static void ExtractKeysight488InterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibPci intfc)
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

            int tmoIdx = raw.GetLeadingInt("Agilent488TMO", -1);
            if (tmoIdx < 0 || tmoIdx >= AgentKeys.Keysight488TMORange.GetLength(0))
            {
                tmoIdx = 13;
            }
            intfc.Keysight488TMO = AgentKeys.Keysight488TMORange[tmoIdx];

            int timIdx = 1;
            int timVal = raw.GetLeadingInt("Agilent488Timing", -1);
            if (timVal > 0)
            {
                timIdx = AgentKeys.Keysight488TimingRange.GetLength(0);
                while (timIdx > 0)
                {
                    timIdx--;
                    if (ConfigDataRecord.ParseLeadingInt(AgentKeys.Keysight488TimingRange[timIdx], 0) >= timVal)
                    {
                        break;
                    }
                }
            }
            intfc.Keysight488Timing = AgentKeys.Keysight488TimingRange[timIdx];
        }

        private static void AddKeysight488InterfacePropertiesAsNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibPci specificIntfc)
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
