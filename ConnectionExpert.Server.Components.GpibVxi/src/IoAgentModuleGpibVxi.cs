/*
 * Integrates GPIB-VXI interfaces and the instruments behind them into an instrument repository. It
 * writes them to name/value records and rebuilds them from those records, and it finds out through
 * a hardware configuration layer whether each interface and device is present. It identifies
 * devices over VISA with a time limit and supplies parameter dictionaries for adding and editing
 * interfaces by hand. Initialize registers the hardware layer and this agent under one id, and
 * discovery and verification look the hardware layer up by that id, calling InitializeDll before
 * use and UninitializeDll after. Several GPIB-VXI interfaces can share one underlying GPIB board.
 * DoVerify raises that board's AtnDelay to a default read from a file at construction and records
 * the board's earlier value on the interface. DeleteDevice puts the value back once no other
 * GPIB-VXI interface on that board remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Native;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// One instance serves as I/O agent, discovery strategy, verify strategy, interface agent and
    /// manual-add provider, all keyed by the id that GetAgentId returns.
    /// </summary>
    public class IoAgentModuleGpibVxi : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// Registration target written by Initialize; the constructor rejects a null collection.
        /// </summary>
        private readonly IServiceCollection mServices;
        private readonly IServiceProvider mServiceProvider;
        /// <summary>
        /// Engine resolved once at construction; DoVerify and DeleteDevice call its Verify on the
        /// underlying board interface after changing that board's AtnDelay property.
        /// </summary>
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly ILogger mLogger;
        /// <summary>
        /// Compared with the RecordType of a device record in CanReconstitute(DeviceDataRecord), so
        /// only records written for this device class are accepted.
        /// </summary>
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibVxi).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpibVxi).Name;
        /// <summary>
        /// ATN delay that DoVerify pushes onto the underlying board; starts at 50 and is replaced
        /// by a positive value from the defaults file when one can be read.
        /// </summary>
        private int defaultAtnDelayValue = 50;

        /// <summary>
        /// Prefixes that ConstructElement, GetEditableParameters and GetManualAddParameters test
        /// for, ignoring case, to tell interface names from device names.
        /// </summary>
        private const string _handledInterfaceTypeNameNoSpace = "GPIB-VXI interface";
        private const string _handledDeviceTypeNameNoSpace = "GPIB-VXI instrument";
        /// <summary>
        /// Placeholder firmware revision for devices that report a manufacturer but no revision, so
        /// DoVerify's reuse check, which needs a non-empty revision, can accept them later.
        /// </summary>
        private const string _unknownRevision = "<Unknown Revision>";

        #region Constructors

        /// <summary>
        /// Requires non-null services and serviceProvider. It resolves the logger and discovery
        /// engine at once and reads the ATN default file a single time, so a later change to the
        /// file takes effect only in a new instance.
        /// </summary>
        public IoAgentModuleGpibVxi(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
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
            mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibVxi>();
            mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
            // False sends device identification through GetDeviceAttributesTimed, which is bounded
            // by the 10000 ms set on the next line, instead of calling GetDeviceAttributes
            // directly.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
            // Passes the current 50 as the fallback, which is kept when the file is missing,
            // unreadable, non-numeric or not positive.
            defaultAtnDelayValue = ReadDefaultAtnDelay(defaultAtnDelayValue);
        }

        #endregion

        #region ATN Delay Modification

        /// <summary>
        /// Name of the single-line text file whose first line overrides the default ATN delay.
        /// </summary>
        private static string _defaultsFileName = "gpibVxiDefaultDelay.txt";
        /// <summary>
        /// Rebuilt on every ReadDefaultAtnDelay call; being static, it is shared by all instances.
        /// </summary>
        private static string _defaultsFilePath = String.Empty;

        /// <summary>
        /// Returns the first line of the defaults file parsed as an integer if it is greater than
        /// zero, otherwise defaultOnError. For example "120" gives 120, while "0", "-5" or "abc"
        /// each give the fallback of 50.
        /// </summary>
        private int ReadDefaultAtnDelay( int defaultOnError )
        {
            int defaultValue = defaultOnError;
            // The folder sits under the machine-wide common application data directory, and the
            // file name is appended with a backslash separator.
            _defaultsFilePath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData), @"Keysight\Keysight IO Libraries" ) + @"\" + _defaultsFileName;
            if (File.Exists( _defaultsFilePath))
            {
                try
                {
                    using (StreamReader sr = File.OpenText( _defaultsFilePath ))
                    {
                        string s = sr.ReadLine();
                        // Any exception, including a parse failure or an empty file, lands in the
                        // empty catch below and leaves the fallback in place.
                        int num = Int32.Parse( s );
                        // A non-positive value is ignored, so the file can only choose a positive
                        // delay.
                        if (num > 0)
                        {
                            defaultValue = num;
                        }
                    }
                } catch( Exception )
                {
                }
            }
            return defaultValue;
        }
    
        #endregion

        #region IIoAgent

        /// <summary>
        /// The same constant id is returned by AgentId and AgentName, and it is the key Initialize
        /// registers under and DoDiscovery and DoVerify look up.
        /// </summary>
        public override string AgentId
        {
            get { return GetAgentId(); }
        }

        public string AgentName
        {
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Fixed at -400, as returned by GetAutoConfigPriority.
        /// </summary>
        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        /// <summary>
        /// VISA interface type string for VXI, which is also stored as "VisaIntfType" in interface
        /// records.
        /// </summary>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Vxi);
        }

        public string VisaIntfaceType
        {
            get { return GetVisaIntfTypeString(); }
        }

        /// <summary>
        /// Always false for this agent.
        /// </summary>
        public static bool GetEnableExportDefault()
        {
            return false;
        }

        public static int GetAutoConfigPriority()
        {
            return -400;
        }

        #endregion


        #region Utility classes
        public bool SynchronousIoMode { get; set; }
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        #endregion

        #region IIoAgent

        /// <summary>
        /// Discovery runs in the local discovery stage.
        /// </summary>
        public override DiscoveryStage Stage
        {
            get { return KnownDiscoveryStages.DiscoveryLocal; }
        }

        /// <summary>
        /// Returns an empty array, so automatic configuration contributes no interfaces from this
        /// agent.
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            return new List<ModelInterface>().ToArray();
        }

        /// <summary>
        /// Accepts a device record only when its AgentName equals this agent's id and its
        /// RecordType equals the ModelDeviceGpibVxi class name; both strings must match exactly.
        /// </summary>
        public bool CanReconstitute(DeviceDataRecord raw)
        {
            string recordType = raw.GetString("RecordType");
            string agentName = raw.GetString("AgentName");

            bool reconstitute = false;
            if ((agentName == AgentId) && (recordType == _handledDeviceTypeName))
            {
                reconstitute = true;
            }

            return reconstitute;
        }

        /// <summary>
        /// Decides only by agent name; the "Interface" value read above plays no part in the
        /// result.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            string visa = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");

            // A record with an empty AgentName is treated as belonging to this agent and is
            // therefore accepted.
            if (agentName == String.Empty)
            {
                agentName = AgentId;
            }

            bool can = false;
            if (agentName == AgentId)
            {
                can = true;
            }

            return can;
        }

        /// <summary>
        /// Builds a model element from a parameter set. A name starting with the interface prefix
        /// becomes an interface and one starting with the device prefix becomes a device, both
        /// through the Reconstitute methods. Any other name yields null, and so does a record that
        /// CanReconstitute rejects.
        /// </summary>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement modelElement = null;
            var propertyDictionary = parameters.ToPropertyDictionary();

            string visaName = String.Empty;
            string instrumentId = String.Empty;

            // Both branches key the new record by this "PersistentId" entry and hand it the whole
            // property dictionary.
            string persistentId = propertyDictionary["PersistentId"];


            // The interface prefix is tested first; the two prefixes share no leading text, so the
            // order does not change which branch is taken.
            if (name.StartsWith( _handledInterfaceTypeNameNoSpace, StringComparison.InvariantCultureIgnoreCase ))
            {
                var rawPropertyDictionary = new InterfaceDataRecord( persistentId );
                rawPropertyDictionary.Properties = propertyDictionary;

                modelElement = ReconstituteInterface( rawPropertyDictionary );
            }
            else if (name.StartsWith( _handledDeviceTypeNameNoSpace, StringComparison.InvariantCultureIgnoreCase ))
            {
                var rawPropertyDictionary = new DeviceDataRecord( persistentId );
                rawPropertyDictionary.Properties = propertyDictionary;

                modelElement = ReconstituteDevice( rawPropertyDictionary );
            }

            return modelElement;
        }

        /// <summary>
        /// Writes a device as name/value pairs for persistence; ReconstituteDevice reads the same
        /// keys back. A null device gives null. A device of another type gives a record holding no
        /// properties.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // The record is keyed by the device's ParentId, not by the device's own id.
            var raw = new DeviceDataRecord( device.ParentId );
            if (device is ModelDeviceGpibVxi)
            {
                IoAgentBase.AddCommonDevicePropertiesAsNVPairs(device, raw);

                raw.AddProperty( "AgentName", AgentId );

                var gpibInterface = device as ModelDeviceGpibVxi;
                if (gpibInterface != null)
                {
                    raw.AddProperty( "SlotNumber", gpibInterface.VxiSlotNumber.ToString() );
                    raw.AddProperty( "VxiLogicalAddress", gpibInterface.VxiLogicalAddress.ToString() );
                    // The logical address is written twice, under "VxiLogicalAddress" and "LU";
                    // ReconstituteDevice reads only "VxiLogicalAddress".
                    raw.AddProperty( "LU", gpibInterface.VxiLogicalAddress.ToString() );
                    raw.AddProperty( "VxiBus", gpibInterface.VxiBus.ToString() );
                    raw.AddProperty( "VxiManufId", gpibInterface.VxiManufId.ToString() );
                    raw.AddProperty( "VxiModelCode", gpibInterface.VxiModelCode );
                    raw.AddProperty( "VxiDevClass", gpibInterface.VxiDevClass.ToString() );
                    raw.AddProperty( "VxiMainFrameLa", gpibInterface.VxiMainFrameLa.ToString() );
                    raw.AddProperty( "VxiAutoIdEnable", gpibInterface.VxiAutoIdEnable.ToString() );
                }
            }

            return raw;
        }

        /// <summary>
        /// Writes an interface as name/value pairs. Common properties, agent name and VISA type are
        /// written for any interface. The GPIB-VXI specific keys are added only when the object is
        /// a ModelInterfaceGpibVxi.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            var raw = new InterfaceDataRecord( intfc.PersistentId );
            if (intfc != null)
            {
                IoAgentBase.AddCommonInterfacePropertiesAsNVPairs(intfc, raw);

                raw.AddProperty( "AgentName", AgentId );
                raw.AddProperty( "VisaIntfType", VisaIntfaceType );
            }

            var gpibInterface = intfc as ModelInterfaceGpibVxi;
            if (gpibInterface != null)
            {
                // CmdModIntf names the VISA interface of the underlying GPIB board; DoVerify and
                // DeleteDevice look that board up by this name.
                raw.AddProperty( "CmdModIntf", string.Format( "{0}", gpibInterface.CmdModIntf ) );
                raw.AddProperty( "CmdModPrimAddr", string.Format( "{0}", gpibInterface.CmdModPrimAddr ) );
                // Capability and export flags are fixed constants and are not taken from the
                // interface object.
                raw.AddProperty( "SupportsIntfc", (false).ToString() );
                raw.AddProperty( "SupportsMemacc", (true).ToString() );
                raw.AddProperty( "SupportsBackplane", (true).ToString() );
                raw.AddProperty( "EnableExport", (true).ToString() );
                raw.AddProperty( "VisaAutoConfig", (true).ToString() );
            }

            return raw;
        }

        /// <summary>
        /// Deletes the named element and its children, and returns everything removed. When the
        /// element is a GPIB-VXI interface it may also restore the underlying board's ATN delay.
        /// </summary>
        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            var allDeleted = new List<ModelElement>();
            // Children are removed before the element itself; a null child list is tolerated, but
            // the result of DefaultDeleteDevice is added without a check.
            var oldDevices = model.DeleteChildren(name);
            var tmpDevices = model.DefaultDeleteDevice(name);
            if (oldDevices != null)
            {
                allDeleted.AddRange(oldDevices);
            }
            allDeleted.AddRange(tmpDevices);

            // Starts true and becomes false when another GPIB-VXI interface with a different id
            // shares the same CmdModIntf board.
            bool lastICommunicatedOverGPIBVXIInterface = true;
            var deletedInterface = model.FindById(name) as ModelInterfaceGpibVxi;
            if (deletedInterface != null)
            {
                List<ModelElement> gpibvxiInterfaces = new List<ModelElement>(model.GetInterfacesOfVisaType(VisaInterfaceType.Vxi.ToString()));
                if( gpibvxiInterfaces != null )
                {
                    // With at most one VXI-type interface there is no other sharer to look for, so
                    // the restore below runs.
                    if (gpibvxiInterfaces.Count > 1)
                    {
                        foreach (var elem in gpibvxiInterfaces)
                        {
                            var tmp = elem as ModelInterfaceGpibVxi;
                            // Skips the interface being deleted by comparing PersistentId with
                            // name.
                            if ((tmp != null) && (tmp.PersistentId != name) && (tmp.CmdModIntf == deletedInterface.CmdModIntf))
                            {
                                lastICommunicatedOverGPIBVXIInterface = false;
                            }
                        }
                    }
                }

                // Return the atn delay value to the gpib board only if we changed it and its the last GPIBVXIInterface using the board
                //Change the atn delay back to the original value
                if (lastICommunicatedOverGPIBVXIInterface)
                {
                    // The board is located by the VISA name stored in CmdModIntf; if it is not in
                    // the repository nothing is restored.
                    var baseInterface = model.FindByVisaName( deletedInterface.CmdModIntf ) as ModelInterface;
                    if (baseInterface != null)
                    {
                        // Restores the value DoVerify recorded, but only if one was recorded and
                        // it is non-zero. Otherwise the board is set to 0. For example, a board
                        // that was at 10 and raised to 50 goes back to 10; one that was at 0 goes
                        // to 0.
                        if (deletedInterface.SavedAtnDelayValue != 0 && deletedInterface.IsAtnDelaySaved)
                        {
                            baseInterface.SetProperty("AtnDelay", deletedInterface.SavedAtnDelayValue);
                        }
                        else
                        {
                            baseInterface.SetProperty("AtnDelay", 0);
                        }
                        // Re-verifies the board so the engine acts on the changed AtnDelay.
                        mEngine.Verify(baseInterface);
                    }
                }
            }
            return allDeleted;
        }

        /// <summary>
        /// Discovers either a single GPIB-VXI interface (when discoveryRoot is one) or every
        /// interface in the repository. It returns the interface clones and device records found.
        /// When no hardware layer is registered under this agent's name, the list comes back empty.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            var discoveredElements = new List<ModelElement>();

            var singleInterfaceToDiscoverBasedOn = discoveryRoot as ModelInterfaceGpibVxi;

            // The hardware layer was registered under AgentId in Initialize; AgentName returns the
            // same id.
            IConfigDll hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                var interfaces = model.GetInterfaces();
                // The all-interfaces path passes every interface, and InterfaceDoDiscovery skips
                // any that is not GPIB-VXI.
                if (singleInterfaceToDiscoverBasedOn == null)
                {
                    foreach (ModelElement elem in interfaces)
                    {
                        InterfaceDoDiscovery( hw, elem, model, discoveredElements);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, singleInterfaceToDiscoverBasedOn, model, discoveredElements);
                }
                hw.UninitializeDll();
            }

            return discoveredElements;
        }

        /// <summary>
        /// Verifies a clone of the element and returns it, leaving the repository object untouched.
        /// A GPIB-VXI interface that passes also gets the ATN delay adjustment on its board. A
        /// device that passes is given identification data, either reused or freshly read.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            // The clone starts as verified and failed; only if the hardware layer's VerifyElement
            // clears Failed does the rest of this method run.
            var elementBeingVerified = element.Clone();
            elementBeingVerified.Verified = true;
            elementBeingVerified.Failed = true;

            IConfigDll hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();

                hw.VerifyElement(elementBeingVerified);
                hw.UninitializeDll();
            }

            // A failed element is only logged; its returned state comes from VerifyElement.
            if (elementBeingVerified.Failed)
            {
                mLogger.LogInformation(String.Format("{0}: {1} is not present.", "GpibVxi.DoVerify", elementBeingVerified.VisaName));
            }
            else
            {
                if (elementBeingVerified is ModelInterfaceGpibVxi)
                {
                    // Instead of changing ATN Delay setting each time an interface is used, change it one time whenever the first interface using the gpib/vxi board is verified
                    // Also, if we change it, make record of past value.

                    // if the default atn delay is bigger than what the board was already set to,
                    // change it to the default. Delete interface will set it back for us.
                    ModelInterfaceGpibVxi myGpibInterface = elementBeingVerified as ModelInterfaceGpibVxi;
                    // The underlying GPIB board is found by the VISA name in CmdModIntf; without
                    // it no ATN change is made.
                    ModelInterface baseInterface = model.FindByVisaName( myGpibInterface.CmdModIntf) as ModelInterface;
                    if (baseInterface != null)
                    {
                        int currentAtnDelay = baseInterface.GetProperty<int>("AtnDelay");
                        // The delay is only ever raised, never lowered. With a default of 50, a
                        // board at 10 is raised to 50, while a board at 80 is left alone.
                        if (defaultAtnDelayValue > currentAtnDelay)
                        {
                            // Records the earlier board value once per interface, and only when it
                            // is non-zero, for DeleteDevice to restore. The record is written on
                            // the returned clone, so it survives only if the caller stores that
                            // clone.
                            if (currentAtnDelay != 0 && !myGpibInterface.IsAtnDelaySaved)
                            {
                                myGpibInterface.SavedAtnDelayValue = currentAtnDelay;
                                myGpibInterface.IsAtnDelaySaved = true;
                            }
                            baseInterface.SetProperty("AtnDelay", defaultAtnDelayValue);
                            mEngine.Verify(baseInterface);
                        }
                    }
                }
                else if (elementBeingVerified is ModelDeviceGpibVxi)
                {
                    ModelDeviceGpibVxi vxiDevice = elementBeingVerified as ModelDeviceGpibVxi;
                    ModelInterfaceGpibVxi parentInterface = null;
                    // The parent is looked up with the original element, not the clone, since the
                    // clone may not be known to the repository.
                    var parentModelElement = model.GetParent(element);
                    if (parentModelElement != null)
                    {
                        parentInterface = parentModelElement as ModelInterfaceGpibVxi;
                    }

                    if (parentInterface != null)
                    {
                        vxiDevice.LastKnownParentVisaName = parentInterface.VisaName;
                        vxiDevice.LastKnownParentSiclInterfaceId = parentInterface.SiclInterfaceId;
                        bool AttemptManualIdentify = true;

                        // If this device has already been identified, don't do it again.
                        var identifiedDevice = model.FindByVisaName(vxiDevice.VisaName) as ModelDevice;
                        // Identification is reused from the repository entry with the same VISA
                        // name, provided that entry has a non-empty firmware revision and is not
                        // failed. This avoids a slow second query.
                        if ((identifiedDevice != null) &&
                            (!string.IsNullOrEmpty(identifiedDevice.FirmwareRevision)) &&
                            (!identifiedDevice.Failed))
                        {
                            AttemptManualIdentify = false;
                            vxiDevice.Failed = false;
                            vxiDevice.Manufacturer = identifiedDevice.Manufacturer;
                            vxiDevice.ModelNumber = identifiedDevice.ModelNumber;
                            vxiDevice.SerialNumber = identifiedDevice.SerialNumber;
                            vxiDevice.FirmwareRevision = identifiedDevice.FirmwareRevision;
                            vxiDevice.FailedReason = String.Empty;
                            vxiDevice.WarningReason = String.Empty;
                            vxiDevice.Warning = false;

                        }

                        // Do long-running identify if necessary
                        if (AttemptManualIdentify && vxiDevice.AutoIdentify)
                        {
                            // Runs only when nothing reusable was found and the device allows
                            // automatic identification; otherwise the identity fields keep their
                            // cloned values.
                            var idData = new DeviceIdentifyingData();
                            // The synchronous path has no overall time limit beyond the VISA
                            // timeout; the default asynchronous path is bounded by
                            // AsynchronousIoTimeoutMilliseconds.
                            if (SynchronousIoMode)
                            {
                                GetDeviceAttributes(vxiDevice.VisaName, idData);
                            }
                            else
                            {
                                GetDeviceAttributesTimed(vxiDevice.VisaName, idData, this.AsynchronousIoTimeoutMilliseconds);
                            }
                            vxiDevice.Manufacturer = idData.Manufacturer;
                            vxiDevice.ModelNumber = idData.ModelNumber;
                            vxiDevice.SerialNumber = idData.SerialNumber;
                            vxiDevice.FirmwareRevision = idData.FirmwareRevision;
                            vxiDevice.FailedReason = idData.FailedReason;
                            vxiDevice.WarningReason = idData.WarningReason;
                            // Failure and warning flags are derived from whether the corresponding
                            // reason text is non-empty.
                            vxiDevice.Failed = (!String.IsNullOrEmpty(idData.FailedReason));
                            vxiDevice.Warning = (!String.IsNullOrEmpty(idData.WarningReason));
                        }
                    }
                    else
                    {
                        // A device whose parent is missing or is not a GPIB-VXI interface is
                        // marked failed even though the hardware check passed.
                        vxiDevice.Failed = true;
                        vxiDevice.FailedReason = "No parent interface was found for this device.";
                    }
                }
                else
                {
                    // Reached for an element that passed the hardware check but is neither a
                    // GPIB-VXI interface nor a GPIB-VXI device; the reason is set and logged.
                    elementBeingVerified.FailedReason = "This is not a valid element for this agent.";
                    mLogger.LogError(elementBeingVerified.FailedReason);
                }
            }


            return elementBeingVerified;
        }

        /// <summary>
        /// Parses names of the form GetManuallyEditableDevices produces. For example, "GPIB-VXI
        /// interface GPIB-VXI0" has its prefix removed and is trimmed to "GPIB-VXI0", which is
        /// looked up by VISA name. An unknown VISA name or an unknown prefix returns an empty
        /// dictionary.
        /// </summary>
        public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
        {
            IMetaDictionary parmDict = new MetaDictionary();

            string fid = "GpibVxi.GetEditableParameters";
            string port = String.Empty;

            if (editName.StartsWith(_handledInterfaceTypeNameNoSpace, StringComparison.InvariantCultureIgnoreCase))
            {
                // Replace removes the prefix wherever it appears, and Trim drops the separating
                // space.
                port = editName.Replace(_handledInterfaceTypeNameNoSpace, String.Empty).Trim();
                var element = model.FindByVisaName( port );
                if (element == null)
                {
                    return parmDict;
                }
                // The element is cast with as, so a VISA name belonging to some other element type
                // reaches MakeInterfaceParameters as null.
                parmDict = ApiRepresentationGpibVxi.MakeInterfaceParameters(this, element as ModelInterfaceGpibVxi);
            }
            else if (editName.StartsWith(_handledDeviceTypeNameNoSpace, StringComparison.InvariantCultureIgnoreCase))
            {
                port = editName.Replace(_handledDeviceTypeNameNoSpace, String.Empty).Trim();
                var element = model.FindByVisaName(port);
                if (element == null)
                {
                    return parmDict;
                }
                parmDict = ApiRepresentationGpibVxi.MakeDeviceParameters(this, element as ModelDeviceGpibVxi);
            }
            else
            {
                mLogger.LogError(String.Format("{0} Unknown device name {1}", fid, editName));
            }

            return parmDict;
        }

        #endregion

        /// <summary>
        /// Offers parameters for a new GPIB-VXI interface, named with the lowest unused number.
        /// Only the interface prefix is handled; any other name is logged and gets an empty
        /// dictionary.
        /// </summary>
        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            string fid = "GpibVxi.GetManualAddParameters";

            mLogger.LogInformation(String.Format("++{0} deviceName:{1}", fid, deviceName));

            IMetaDictionary parmDict = new MetaDictionary();

            ModelInterfaceGpibVxi gpibInterface = null;

            if (deviceName.StartsWith(_handledInterfaceTypeNameNoSpace, StringComparison.InvariantCultureIgnoreCase))
            {
                // build a list of the standard name so we can find holes in the numbering.
                string baseName = "GPIB-VXI";

                gpibInterface = new ModelInterfaceGpibVxi();
                if (gpibInterface == null)
                {
                    return parmDict;
                }

                List<string> usedNames;
                // Collects the VISA names of the interfaces the repository returns for the
                // "GPIB-VXI" type string.
                GetUsedVisaAndIds(model, baseName, out usedNames);

                int interfaceMinNumber = 0;
                int interfaceMaxNumber = 255;

                string interfaceDefaultName = "GPIB-VXI0";
                bool foundUnusedName = false;
                // Tries GPIB-VXI0 through GPIB-VXI255 in order and takes the first that is free.
                // For example, with GPIB-VXI0 and GPIB-VXI2 in use, GPIB-VXI1 is chosen.
                for (int i = interfaceMinNumber; i <= interfaceMaxNumber; i++)
                {
                    interfaceDefaultName = string.Format( "{0}{1}", baseName, i.ToString() );
                    if (!usedNames.Contains( interfaceDefaultName ))
                    {
                        gpibInterface.VisaInterfaceId = interfaceDefaultName;
                        gpibInterface.SiclInterfaceId = "";
                        foundUnusedName = true;
                        break;
                    }
                }

                // If all 256 names are taken the dictionary stays empty.
                if (foundUnusedName)
                {
                    gpibInterface.StaticallyDefined = true;
                    parmDict = ApiRepresentationGpibVxi.MakeInterfaceParameters(this, gpibInterface);
                }
            }
            else
            {
                mLogger.LogInformation(String.Format("{0} deviceName:{1}, unknown device type", fid, deviceName));
            }

            return parmDict;
        }

        /// <summary>
        /// Only interfaces can be added by hand, listed under the interface prefix.
        /// </summary>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            var retList = new List<string>();
            retList.Add( _handledInterfaceTypeNameNoSpace );
            return retList;
        }

        /// <summary>
        /// Returns "&lt;interface prefix&gt; &lt;VisaName&gt;" for each GPIB-VXI interface in the
        /// repository; GetEditableParameters parses this exact form.
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            var interfaceList = new List<string>();
            var gpibInterfaceElements = model.GetInterfaces().Where(e => e is ModelInterfaceGpibVxi).ToList();
            for (int index = 0; index < gpibInterfaceElements.Count; index++)
            {
                var itemToAdd = string.Format("{0} {1}", _handledInterfaceTypeNameNoSpace, gpibInterfaceElements[index].VisaName);
                interfaceList.Add(itemToAdd);
            }
            return interfaceList;
        }

        /// <summary>
        /// Must run before discovery or verification. It registers the hardware configuration class
        /// as the IConfigDll keyed by this agent's id, and this instance under each role interface,
        /// so the later lookups by AgentName find them.
        /// </summary>
        public override void Initialize()
        {
            mServices.TryAddEnumerable<ConnectionExpert.Server.Framework.IConfigDll, HwConfigGpibVxi>(AgentId);
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
        }

        /// <summary>
        /// create a GPIB model device from the input data
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // The record must pass the agent-name and RecordType check; otherwise null is returned
            // without reading any properties.
            if (!CanReconstitute( raw ))
            {
                return null;
            }

            var device = new ModelDeviceGpibVxi();
            IoAgentBase.ExtractCommonDevicePropertiesFromNVPairs(raw, device);
            // Reads back the keys CreateDeviceRepresentation writes; note "SlotNumber" maps to
            // VxiSlotNumber.
            device.VxiLogicalAddress = raw.GetInt("VxiLogicalAddress");
            device.VxiBus = raw.GetInt("VxiBus");
            device.VxiSlotNumber = raw.GetInt("SlotNumber");
            device.VxiManufId = raw.GetInt("VxiManufId");
            device.VxiModelCode = raw.GetString("VxiModelCode");
            device.VxiDevClass = raw.GetInt("VxiDevClass");
            device.VxiMainFrameLa = raw.GetInt("VxiMainFrameLa");
            device.VxiAutoIdEnable = raw.GetBool("VxiAutoIdEnable");

            return device;
        }

        /// <summary>
        /// Rebuilds a GPIB-VXI interface from a record. A null record, or one CanReconstitute
        /// rejects, yields null.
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

            var intfc = new ModelInterfaceGpibVxi();

            IoAgentBase.ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);

            intfc.CmdModIntf = raw.GetString("CmdModIntf");
            intfc.CmdModPrimAddr = raw.GetString("CmdModPrimAddr");

            // Marked clean because it now matches its stored form.
            intfc.Dirty = false;

            return intfc;
        }

        /// <summary>
        /// Constant id shared by AgentId, AgentName and all service registrations.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentGpibVxi";
        }

        #region Hardware interface

        /// <summary>
        /// Appends results for one interface to list, and does nothing for an element that is not a
        /// GPIB-VXI interface. A present interface is added with its current devices merged in. An
        /// absent one is added as failed together with failed copies of all its child devices.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)

        {
            ModelInterface intfc = modelInterface as ModelInterfaceGpibVxi;
            if (intfc != null)
            {
                // A clone is reported so discovery never alters the repository's own object.
                var localModelInterface = intfc.Clone() as ModelInterfaceGpibVxi;

                if (InterfaceIsPresent( hw, localModelInterface ))
                {
                    list.Add((ModelElement)localModelInterface);

                    // The original interface, not the clone, is passed so that the repository's
                    // children of it are found.
                    FindAndUpdateDevices( hw, list, intfc, model);
                }
                else
                {
                    mLogger.LogInformation(String.Format("{0}: {1} interface is not present.", "GpibVxi.InterfaceDoDiscovery", localModelInterface.VisaName));
                    // When the interface is missing, none of its devices can be reached, so each
                    // child is reported failed without querying hardware.
                    localModelInterface.Failed = true;
                    list.Add((ModelElement)localModelInterface);
                    foreach( var elem in model.GetDevices() )
                    {
                        if (localModelInterface.ElementIsMyChild( elem ))
                        {
                            var dev = elem.Clone() as ModelDeviceGpibVxi;
                            dev.Failed = true;
                            list.Add(dev);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the hardware layer lists an interface with the same AgentName that
        /// IsEquivalent considers the same as the given one.
        /// </summary>
        private bool InterfaceIsPresent( IConfigDll hw, ModelInterface modelInterface )
        {
            bool result = false;

            // The hardware layer is cast to the concrete GPIB-VXI configuration class to reach its
            // per-interface overload of GetAvailableInterfaces.
            var intfcs = (hw as HwConfigGpibVxi).GetAvailableInterfaces( modelInterface );

            var gpibIntfc = modelInterface as ModelInterfaceGpibVxi;
            if (gpibIntfc == null)
            {
                return false;
            }

            foreach (ModelInterface foundIntfc in intfcs)
            {
                // The agent-name check runs before the type check and equivalence test.
                if (modelInterface.AgentName == foundIntfc.AgentName)
                {
                    var SiclIntfc = foundIntfc as ModelInterfaceGpibVxi;
                    if ((SiclIntfc != null) && SiclIntfc.IsEquivalent(gpibIntfc))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Merges devices known from the repository with those the hardware reports. Known devices
        /// still present are re-added with fresh addresses, and known devices not found are added
        /// as failed. Found devices matching no known one are added as new children. For example,
        /// with known A and B and found A' and C, the list gains updated A, failed B and new C.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
        {
            // build a list of the already seen devices on this interface config
            var prevDevices = new List<ModelDeviceGpibVxi>();
            // Known devices are cloned first so the merge below never modifies repository objects.
            var children = model.GetChildren( interfaceElement);
            foreach (ModelElement elem in children)
            {
                var dev = elem as ModelDeviceGpibVxi;
                if (dev != null)
                {
                    var old = dev.Clone() as ModelDeviceGpibVxi;
                    prevDevices.Add(old);
                }
            }

            // get the list of currently connected devices on this interface config
            var connectedDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            // fix up the ids of the found devices to match any previous results
            // if the device is not already in the list add it. this will create
            // duplications with previously listed devices. fix this next.
            foreach (ModelDeviceGpibVxi prevDev in prevDevices)
            {
                // Only the first equivalent found device is used for each known device.
                ModelDevice devFound = null;
                foreach (ModelDevice foundDev in connectedDevices)
                {
                    if (foundDev.IsEquivalent(prevDev))
                    {
                        // no need to send the agent name and/or parent id back to the server since they can be derived
                        var found = prevDev.Clone() as ModelDeviceGpibVxi;
                        found.Verified = false;
                        found.Failed = false;
                        found.Deleted = false;

                        // Keeps the known device's identity but takes the current VISA name, SICL
                        // address and serial number from the hardware.
                        found.VisaName = foundDev.VisaName;
                        found.SiclAddress = foundDev.SiclAddress;
                        found.SerialNumber = foundDev.SerialNumber;
                        list.Add((ModelElement)found);
                        devFound = foundDev;
                        break;
                    }
                }

                // previous device does not exist. add it in the failed state.
                if (devFound == null)
                {
                    // A known device with no equivalent in the hardware list is reported failed
                    // rather than dropped.
                    var old = prevDev.Clone() as ModelDeviceGpibVxi;
                    old.Failed = true;
                    list.Add((ModelElement)old);
                }
                else
                {
                    // Removing the match stops it from being matched again or re-added as new
                    // below.
                    connectedDevices.Remove(devFound);
                }
            }

            // add any found devices that have not already been added to the list
            // since these are the only new ones they will contain this interface as their parent.
            foreach (ModelDevice dev in connectedDevices)
            {
                // Only truly new devices remain here; each is attached to this interface through
                // parent id, agent name and parent reference.
                dev.ParentId = interfaceElement.PersistentId;
                dev.AgentName = interfaceElement.AgentName;
                dev.Parent = interfaceElement;
                mLogger.LogInformation(String.Format("{0}: {1} is new", "GpibVxi.FindAndUpdateDevices", dev));
                list.Add(dev);
            }
        }

        #region Autoconfigure support

        /// <summary>
        /// Returns interfaces the hardware layer reports that have no equivalent GPIB-VXI interface
        /// with the same agent name in the repository. The hardware layer is initialized around the
        /// query, and an empty array is returned when it or the model is missing.
        /// </summary>
        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            string fid = "GpibVxi.GetUnconfiguredInterfaces";
            var list = new List<ModelInterface>();

            IConfigDll hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if ((hw != null) && (model != null))
            {
                hw.InitializeDll();
                var currentInterfaces = model.GetInterfaces();
                var availableInterfaces = hw.GetAvailableInterfaces();

                mLogger.LogInformation( String.Format( "available GpibVxiInterfaces:{0:d}", availableInterfaces.Count()), fid );

                foreach (ModelInterface foundInterface in availableInterfaces)
                {
                    var gpibInterface = foundInterface as ModelInterfaceGpibVxi;
                    bool newInterface = false;

                    mLogger.LogInformation(String.Format("av intfc gpibIntf {0} gpibAddr {1} ", gpibInterface.CmdModIntf, gpibInterface.CmdModPrimAddr ), fid);

                    // loop through the current interfaces and look for the visa names and device names
                    foreach (ModelElement curElement in currentInterfaces)
                    {
                        var curInterface = curElement as ModelInterfaceGpibVxi;
                        // The flag set below means the interface is already in the model, so the
                        // interface is left out of the result.
                        if (curInterface != null && 
                            (curInterface.AgentName == gpibInterface.AgentName) &&
                            (curInterface.IsEquivalent( gpibInterface )) )
                        {
                            mLogger.LogInformation(String.Format("visa:{0} lu:{1} already in model", gpibInterface.VisaName, gpibInterface.LogicalUnit ), fid);
                            newInterface = true;
                            break;
                        }
                    }
                    if (!newInterface)
                    {
                        mLogger.LogInformation(String.Format("adding visa:{0} lu{1}", gpibInterface.VisaName, gpibInterface.LogicalUnit ), fid);
                        list.Add(foundInterface);
                    }
                }
                hw.UninitializeDll();
            }
            return list.ToArray();
        }

        #endregion

        #region get device info

        /// <summary>
        /// Fills deviceData by opening a VISA session to visaAddress and parsing the device's
        /// identification reply. Open failures become FailedReason text, and any exception is
        /// caught and stored as FailedReason instead of propagating.
        /// </summary>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                var remoteClientFactory = mServiceProvider.GetService<IIORemoteClientFactory>();
                var remoteClient = remoteClientFactory.GetRemoteKeysightVisaClient();

                if (remoteClient != null)
                {
                    // use keysight visa for compatibility with prologix. if KeysightVisa
                    // is not installed then the client will not be available
                    remoteClient.SetUseKeysightVisa( true );

                    // Non-negative VISA status codes mean success or success with a warning, hence
                    // the >= VI_SUCCESS tests.
                    int status = VisaConstants.VI_ERROR_IO;

                    int defaultRM1;
                    status = remoteClient.ViOpenDefaultRM(out defaultRM1);
                    if (status >= VisaConstants.VI_SUCCESS)
                    {
                        int vi1;
                        status = remoteClient.ViOpen( defaultRM1, visaAddress, 0, 0, out vi1 );
                        if (status >= VisaConstants.VI_SUCCESS)
                        {
                            // Sets the session I/O timeout to 2000 ms before the identification
                            // read.
                            remoteClient.ViSetAttribute(vi1, VisaConstants.VI_ATTR_TMO_VALUE, 2000);
                            deviceData.ReadAndParseIdnStringData( remoteClient, 
                                                                  vi1, visaAddress, false, 0, null);
                            remoteClient.ViClose(vi1);

                            // A reply with a manufacturer but no revision gets the placeholder, so
                            // DoVerify can reuse this identification later.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = _unknownRevision;
                            }
                        }
                        else
                        {
                            mLogger.LogInformation( String.Format("viOpen({0}) ERROR", visaAddress ));
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString( status );
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString( status );
                    }
                    // The resource manager handle is closed whether or not the instrument session
                    // opened.
                    remoteClient.ViClose(defaultRM1);
                }
                // The client is returned to the factory on every non-throwing path, including when
                // it was null.
                remoteClientFactory.UngetRemoteClient(remoteClient);
            }
            catch (Exception except)
            {
                deviceData.FailedReason = string.Format("threw an exception: {0}", except);
            }
        }

        /// <summary>
        /// These calls can hang forever. We will run them in a background thread
        /// and join it with a time limit, and record a warning if the deadline was missed.
        /// </summary>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // Prefix used in the timing log lines below.
            string fid = "GpibVxi.GetDeviceAttributesTimed";
            // The worker writes into the same deviceData object this method reads after Join; a
            // ThreadInterruptedException becomes a failure reason.
            var worker = new Thread(() =>
            {
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    mLogger.LogError(String.Format("ThreadInterruptException while processing {0}", visaAddress));
                }
            });

            var timer = new Stopwatch();
            timer.Restart();
            // As a background thread, a worker still blocked after the deadline does not keep the
            // process alive.
            worker.IsBackground = true;
            worker.Start();
            // A missed deadline only records a warning and does not stop the worker, so the fields
            // read below may still be incomplete.
            if( !worker.Join( timeoutMs ) )
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                mLogger.LogError(String.Format("Timeout while getting device attributes of {0}", visaAddress));
            }
            timer.Stop();
            // The elapsed time is logged with the identification string when no failure reason is
            // recorded, otherwise with the failure reason.
            if (deviceData.FailedReason == String.Empty)
            {
                mLogger.LogInformation(String.Format("{0}: {1,5} milliseconds: {2} IDN = {3}", fid, timer.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
            }
            else
            {
                mLogger.LogInformation(String.Format("{0}: {1,5} milliseconds: {2} failed - {3}", fid, timer.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
            }
            if (deviceData.WarningReason != String.Empty)
            {
                mLogger.LogInformation(String.Format("{0}: {1,5} milliseconds: {2} warning - {3}", fid, timer.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }
        }

        /// <summary>
        /// Lists the VISA names of the interfaces the repository returns for the given type string;
        /// GetManualAddParameters uses them to avoid reusing a name.
        /// </summary>
        private void GetUsedVisaAndIds(IInstrumentRepository model, string baseVisaInterfaceName, out List<string> usedVisaIds)
        {
            var visaInterfaces = model.GetInterfacesOfVisaType(baseVisaInterfaceName);
            usedVisaIds = new List<string>();
            foreach (ModelElement iface in visaInterfaces)
            {
                usedVisaIds.Add(iface.VisaName);
            }
        }
        #endregion


        #endregion
    }
}
