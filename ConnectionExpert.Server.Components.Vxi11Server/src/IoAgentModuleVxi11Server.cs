/*
 * Manages VXI-11 server interfaces in the instrument model. It looks for a driver DLL on disk, and
 * from that result either proposes interfaces to add or update, or marks all existing ones for
 * deletion. AutoConfigure drives the work through GetUnconfiguredInterfaces, which calls
 * CheckForCdfTulipDriver first so that the static driver name and presence flag are set before the
 * default dictionaries, the parameter entry and the available-interface list read them. The driver
 * name, name pattern, presence flag and both default dictionaries are static, so every instance
 * shares them and the latest detection run wins. CanReconstitute, ReconstituteInterface and
 * CreateInterfaceRepresentation convert between model interfaces and stored name/value records;
 * device records and manual adds are not handled.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConnectionExpert.Server.Components.Vxi11Server
{
    /// <summary>
    /// Discovery module for the custom Vxi11 server GPIB interface
    /// </summary>
    public class IoAgentModuleVxi11Server : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// Pattern used to build the list of candidate driver DLL names. It stays empty until the
        /// first CheckForCdfTulipDriver call fills it from the model or a fixed default, and the
        /// device IO config may replace it on any call.
        /// </summary>
        private static string m_tulipDriverNamePattern = string.Empty;
        /// <summary>
        /// Name of the candidate whose DLL was last found. It is empty until a match is found and
        /// is not reset when a later search finds nothing. It feeds the parameter entry, the
        /// default dictionaries and each available interface's TulipDriverName.
        /// </summary>
        private static string m_driverName = string.Empty;
        /// <summary>
        /// Set to false at the start of every search and to true when a candidate DLL exists in the
        /// current or legacy folder; it decides whether GetUnconfiguredInterfaces adds or deletes
        /// interfaces.
        /// </summary>
        private static bool m_cdfDriverPresent = false;
        /// <summary>
        /// Per instance, unlike the static driver name: records whether this instance saved its
        /// parameter entry, so AddParamsEntry writes once and DeleteParamEntry only removes what
        /// this instance added.
        /// </summary>
        private bool _tulipParmsInitialized;
        /// <summary>
        /// Default settings for the VXI-11.3 interface, keyed by lower-case setting name; the
        /// comparer makes lookups case-insensitive in any case. It is rebuilt on each
        /// driver-present pass, and its key set also drives UpdateExistingInterfaceState.
        /// </summary>
        private static Dictionary<string, string> m_intfVXI113Dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Default settings for the VXI-11.2 interface, with the same keys as the VXI-11.3
        /// dictionary but different values.
        /// </summary>
        private static Dictionary<string, string> m_intfVXI112Dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        #region Constants
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceVxi11Server).Name;
        private const bool m_enableExportDefault = false;
        private const string m_busAddrDefault = "0";
        private const string m_logErrorsDefault = "1";
        /// <summary>
        /// Inclusive range of section numbers treated as this agent's, checked by
        /// IsValidInterfaceSectionNumber; the defaults INTF297 and INTF298 fall inside it.
        /// </summary>
        private const int MinVxi11IntfSectionNumber = 290;
        private const int MaxVxi11IntfSectionNumber = 298;
        #endregion
        #region IIoAgent
        /// <summary>
        /// Construct an instance of the diagnostic agent
        /// </summary>
        /// <param name="services">Service collection e.g. repositories</param>
        /// <param name="serviceProvider">Service provider</param>
        /// <param name="loggerFactory">Logger factory</param>
        public IoAgentModuleVxi11Server(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            // Both are required because Initialize registers into the collection, and later steps
            // resolve the data store and the device IO config from the provider.
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            // save the services and service provider for future reference...
            mServiceProvider = serviceProvider;
            mServices = services;
            // The logger factory is used only here; the created logger serves every information
            // message in this class.
            mLogger = loggerFactory.CreateLogger<IoAgentModuleVxi11Server>();
            // Asynchronous IO with a 10000 ms timeout, that is 10 seconds.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Provides a unique identifier for the IO agent
        /// </summary>
        /// <returns></returns>
        public static string GetAgentId()
        {
            // The same string serves as AgentId and AgentName, so registration keys, stored
            // AgentName values and CanReconstitute comparisons all use this one value.
            return "IoAgentVxi11Server";
        }

        /// <summary>
        /// A way of getting the name of the driver, e.g. (module name) by which the diagnostic agent may also be identified
        /// </summary>
        /// <returns></returns>
        public static string GetTulipDriverName()
        {
            // Returns an empty string until CheckForCdfTulipDriver has found a driver DLL.
            return m_driverName;
        }

        /// <summary>
        /// Provides a way to get the visa interface type for this IO agent type via a static method
        /// </summary>
        /// <returns></returns>
        public static string GetVisaIntfTypeString()
        {
            // The VISA interface type string for the VXI-11 server type, shared with the instance
            // property VisaIntfaceType.
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VXI11Server);
        }

        /// <summary>
        /// get the default value for enablement of interface export
        /// </summary>
        /// <returns></returns>
        public static bool GetEnableExportDefault()
        {
            return m_enableExportDefault;
        }

        /// <summary>
        /// Returns the relative priority compared to other dynamic Io agents to determine
        /// the auto-configure precedence.   
        /// For possible values of the returned integer use the AutoConfigurePriority enum.
        /// </summary>
        /// <returns></returns>
        public static int GetAutoConfigPriority()
        {
            return (int)AutoConfigPriority.VXI11ServerPriority;
        }

        /// <summary>
        /// In the case of some properties the default values exported via static methods are used both for agents
        /// operating in 'driver' mode and when operating normally.  So in driver mode these methods are useful
        /// since the agent itself is not always instantiated
        /// </summary>
        public static string BusAddrDefault
        {
            // Returns "0". GetInterfaceFromDictionary takes its bus address from the dictionaries
            // instead, where both defaults hold "21".
            get { return m_busAddrDefault; }
        }

        public static string LogErrorsDefault
        {
            get { return m_logErrorsDefault; }
        }

        /// <summary>
        /// Reflects the latest detection by any instance, since the backing field is static; it is
        /// false before the first search.
        /// </summary>
        public static bool CdfDriverPresent
        {
            get
            {
                return m_cdfDriverPresent;
            }
        }
        #endregion
        #region Properties

        public bool SynchronousIoMode { get; set; }

        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Identifies the agent
        /// </summary>
        public override string AgentId
        {
            // Delegates to the static id, so instance and static lookups cannot disagree.
            get { return IoAgentModuleVxi11Server.GetAgentId(); }
        }

        public override DiscoveryStage Stage
        {
            get
            {
                return KnownDiscoveryStages.DiscoveryLocal;
            }
        }

        #endregion

        #region Methods

        public override void Initialize()
        {
            // Registers this one object under the agent id for each of its five roles, then adds
            // the background process type keyed by AgentName, which holds the same string.
            mServices.TryRegisterInstance<IIoAgent>(this.AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(this.AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(this.AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(this.AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(this.AgentId, this);
            mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, BackgroundProcessVxi11Server>(this.AgentName);
        }

        private void AddParamsEntry()
        {
            // Writes the parameter entry at most once per instance. If the data store or its data
            // is missing, the flag stays false and the next driver-present pass tries again.
            if (!_tulipParmsInitialized)
            {
                INonconfigDataStore ncDataDeviceTypes = mServiceProvider.GetService<INonconfigDataStore>();
                if (ncDataDeviceTypes != null)
                {
                    NonconfigData ncData = ncDataDeviceTypes.GetNonconfigData();
                    if (ncData != null)
                    {
                        // add a TulipParam entry for this module...
                        ncData.AddTulipParam(m_driverName, "LU,Name,Interface,NotUsed,BusAddr,VISAName,log_errors");
                        ncDataDeviceTypes.SaveNonconfigData(ncData);
                        _tulipParmsInitialized = true;
                    }
                }
            }
        }

        private void DeleteParamEntry()
        {
            // Nothing can be removed when no driver name was ever detected.
            if (string.IsNullOrEmpty(m_driverName))
            {
                return;
            }
            // Only an entry this instance saved is deleted. On success the flag resets, so a later
            // driver-present pass adds the entry again.
            if (_tulipParmsInitialized)
            {
                INonconfigDataStore ncDataDeviceTypes = mServiceProvider.GetService<INonconfigDataStore>();
                if (ncDataDeviceTypes != null)
                {
                    NonconfigData ncData = ncDataDeviceTypes.GetNonconfigData();
                    if (ncData != null)
                    {
                        // delete the TulipParam entry for this module...
                        ncData.DeleteTulipParam(m_driverName);
                        ncDataDeviceTypes.SaveNonconfigData(ncData);
                        _tulipParmsInitialized = false;
                    }
                }
            }
        }

        private void InitializeVXI113Dictionary()
        {
            try
            {
                // Cleared first so a repeat call does not throw on duplicate keys from Add. Any
                // exception is only logged, which can leave the dictionary partly filled.
                m_intfVXI113Dictionary.Clear();
                m_intfVXI113Dictionary.Add("IntfSection".ToLower(), "INTF297"); // default value
                m_intfVXI113Dictionary.Add("BusAddr".ToLower(), "21");
                m_intfVXI113Dictionary.Add("Discoverable".ToLower(), "0");
                m_intfVXI113Dictionary.Add("FriendlyName".ToLower(), "VXI-11.3 Server");
                m_intfVXI113Dictionary.Add("Hidden".ToLower(), "0");
                // Captures the current static driver name, so this must run after
                // CheckForCdfTulipDriver.
                m_intfVXI113Dictionary.Add("Interface".ToLower(), m_driverName);
                m_intfVXI113Dictionary.Add("log_errors".ToLower(), "0");
                m_intfVXI113Dictionary.Add("LU".ToLower(), "8");
                m_intfVXI113Dictionary.Add("Name".ToLower(), "inst0");
                m_intfVXI113Dictionary.Add("VisaName".ToLower(), "GPIB27");
                m_intfVXI113Dictionary.Add("MultiInst".ToLower(), "1");
            }
            catch (Exception ex)
            {
                // Failures are logged at information level and not rethrown, so
                // GetUnconfiguredInterfaces carries on.
                LoggerExtensions.LogInformation(mLogger, $"{"InitializeVXI113Dictionary"}: Initialization error: {ex.Message}");
            }
        }

        private void InitializeVXI112Dictionary()
        {
            try
            {
                // Mirrors the VXI-11.3 setup with LU 7, name gpib0, VISA name GPIB28 and section
                // INTF298, and MultiInst 0 where the other has 1.
                m_intfVXI112Dictionary.Clear();
                m_intfVXI112Dictionary.Add("IntfSection".ToLower(), "INTF298"); // default value
                m_intfVXI112Dictionary.Add("BusAddr".ToLower(), "21");
                m_intfVXI112Dictionary.Add("Discoverable".ToLower(), "0");
                m_intfVXI112Dictionary.Add("FriendlyName".ToLower(), "VXI-11.2 Server");
                m_intfVXI112Dictionary.Add("Hidden".ToLower(), "0");
                m_intfVXI112Dictionary.Add("Interface".ToLower(), m_driverName);
                m_intfVXI112Dictionary.Add("log_errors".ToLower(), "0");
                m_intfVXI112Dictionary.Add("LU".ToLower(), "7");
                m_intfVXI112Dictionary.Add("Name".ToLower(), "gpib0");
                m_intfVXI112Dictionary.Add("VisaName".ToLower(), "GPIB28");
                m_intfVXI112Dictionary.Add("MultiInst".ToLower(), "0");
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogInformation(mLogger, $"{"InitializeVXI112Dictionary"}: Initialization error: {ex.Message}");
            }
        }

        private void CheckForCdfTulipDriver(IInstrumentRepository model)
        {
            // The model is scanned only while the pattern is empty: the first Vxi11 server
            // interface with a non-empty TulipDriverName supplies it, else the fixed default
            // stays. Once the pattern is set, later calls skip the scan.
            if (string.IsNullOrEmpty(m_tulipDriverNamePattern))
            {
                m_tulipDriverNamePattern = "AgilentLan488Server";
                foreach (var intf in model.GetInterfaces())
                {
                    var lan488Intf = intf as ModelInterfaceVxi11Server;
                    if (lan488Intf != null && !string.IsNullOrEmpty(lan488Intf.TulipDriverName))
                    {
                        m_tulipDriverNamePattern = lan488Intf.TulipDriverName;
                        break;
                    }
                }
            }

            // Runs on every call, so a driver name from the device IO config overrides both the
            // model value and the default.
            UpdateTulipDriverNamePatternByDeviceIOConfig();

            var driverNameToCheck = new List<string>();
            // This wildcard-style pattern expands to three fixed candidate names, checked in list
            // order; any other pattern is checked as a single literal name.
            if (string.Equals("*Lan488Server", m_tulipDriverNamePattern, StringComparison.CurrentCultureIgnoreCase))
            {
                driverNameToCheck.Add("Lan488Server");
                driverNameToCheck.Add("AgilentLan488Server");
                driverNameToCheck.Add("KeysightLan488Server");
            }
            else
            {
                driverNameToCheck.Add(m_tulipDriverNamePattern);
            }

            // The path is built by plain concatenation, so the install directory must end with a
            // separator. For a candidate name N, the checked file is drivers\N32.dll under it.
            var lanDeviceInstallPath = RegistryAccessor.DorbelioInstallDir;

            // Reset before the search so a driver removed since the last run turns the flag false.
            // The first existing file wins and sets the driver name.
            m_cdfDriverPresent = false;
            foreach (var driverName in driverNameToCheck)
            {
                if (File.Exists($"{lanDeviceInstallPath}drivers\\{driverName}32.dll"))
                {
                    m_cdfDriverPresent = true;
                    m_driverName = driverName;
                    break;
                }
            }
            
            // The legacy folder is searched only when nothing was found in the current one.
            if (!m_cdfDriverPresent)
            {
                CheckCdfTulipDriverInLegacyFolder(driverNameToCheck);
            }
        }

        private void UpdateTulipDriverNamePatternByDeviceIOConfig()
        {
            // Leaves the pattern unchanged when the service is missing or returns a null or empty
            // name.
            IDeviceIoConfig deviceIoConfig = mServiceProvider.GetService<IDeviceIoConfig>();
            if (deviceIoConfig != null)
            {
                var driverNameFromConfig = deviceIoConfig.GetVxi11DriverName();
                if (!string.IsNullOrEmpty(driverNameFromConfig))
                {
                    m_tulipDriverNamePattern = driverNameFromConfig;
                }
            }
        }


        /// <summary>
        /// Searches a legacy folder formed by replacing one fixed word in the install path with
        /// another. It copies the first match into the current drivers folder, overwriting any file
        /// already there.
        /// </summary>
        private void CheckCdfTulipDriverInLegacyFolder(List<string> driverNameToCheck)
        {
            var lanDeviceInstallPath = RegistryAccessor.DorbelioInstallDir.Replace("Keysight", "Agilent");
            const string pathFormat = "{0}drivers\\{1}32.dll";
            foreach (var driverName in driverNameToCheck)
            {
                var sourceFileName = string.Format(pathFormat, lanDeviceInstallPath, driverName);
                if (File.Exists(sourceFileName))
                {
                    m_cdfDriverPresent = true;
                    m_driverName = driverName;
                    // No exception is caught on this path, so an IO failure during the copy
                    // propagates up through AutoConfigure.
                    File.Copy(sourceFileName, string.Format(pathFormat, RegistryAccessor.DorbelioInstallDir, driverName), true);
                    // On a 32-bit OS only the one copy is made. On 64-bit, the same-named DLL from
                    // the legacy form of the 32-bit install directory is also copied into the
                    // 32-bit install directory.
                    if (!Environment.Is64BitOperatingSystem)
                    {
                        break;
                    }
                    File.Copy(string.Format(pathFormat, RegistryAccessor.DorbelioInstallDir32.Replace("Keysight", "Agilent"), driverName),
                        string.Format(pathFormat, RegistryAccessor.DorbelioInstallDir32, driverName), true);

                    // Either way the search stops at the first match.
                    break;
                }
            }
        }

        #region Inherited methods

        /// <summary>
        /// Finds nothing new: the result is a clone of the root when one is given, else an empty
        /// list.
        /// </summary>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
        {
            List<ModelElement> discoveredElements = new List<ModelElement>();

            // The discovery root element, if there is one, is also considered discovered so copy
            // it into the results collection
            if (discoveryRoot != null)
            {
                discoveredElements.Add(discoveryRoot.Clone());
            }

            return discoveredElements;
        }

        /// <summary>
        /// Return unique agent name reperesenting the module sourcethat defines this dynamic Io agent
        /// </summary>
        /// <returns></returns>
        public string AgentName
        {
            // Same value as AgentId, which is also the key used for the background process
            // registration.
            get { return IoAgentModuleVxi11Server.GetAgentId(); }
        }
        /// <summary>
        /// A string representing the interface type as it would appear in a VISA resource name e.g. GPIB
        /// This method is used when there may be multiple concrete dynamic Io agent types that are related in
        /// that they each manage the same VISA resource type.   In such cases where other things besides the 
        /// VISA resource type need to be considered, then this method can be used to isolate the agents that
        /// are discovering items tied to that visa type.  e.g. GPIB, that may have multiple values, such as
        /// seen in Agilent Keysight NI and Others.  Also use UNKNOWN_VISA_INTF_TYPE when our Agent can't
        /// communicate via VISA.
        /// </summary>
        public string VisaIntfaceType
        {
            get { return IoAgentModuleVxi11Server.GetVisaIntfTypeString(); }
        }

        /// <summary>
        /// The IO Agent can specify if newly discovered ports should be exported or not.
        /// </summary>
        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }
        /// <summary>
        /// Controls the trigger priority of the IO agent
        /// </summary>
        public int AutoConfigurePriority
        {
            get
            {
                // Derived from the fixed priority enum value, so every instance reports the same
                // priority.
                return GetAutoConfigPriority();
            }
        }

        /// <summary>
        /// Accepts a record in two cases. If AgentName equals this agent's id, the IntfSection must
        /// be in range. If AgentName is missing or empty, the section must be in range and Name
        /// must contain inst, gpib or hpib. For example, an empty AgentName with IntfSection
        /// "INTF298" and Name "gpib0" gives true; any other agent name gives false.
        /// </summary>
        public bool CanReconstitute(InterfaceDataRecord raw)
        {
            bool canProcess = false;
            var agentName = raw.GetString("AgentName");
            var intfSectionName = raw.GetString("IntfSection");
            if (agentName == AgentId)
            {
                canProcess = true;
                if (!IsValidInterfaceSectionNumber(intfSectionName))
                {
                    canProcess = false;
                }
            }
            else if (string.IsNullOrEmpty(agentName))
            {
                var siclInterfaceId = raw.GetString("Name");
                if (IsValidInterfaceSectionNumber(intfSectionName) &&
                    IsSupportedSiclInterfaceId(siclInterfaceId))
                {
                    canProcess = true;
                }
            }
            return canProcess;
        }

        public bool CanReconstitute(DeviceDataRecord raw)
        {
            return false;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // Null and rejected records return null rather than throwing.
            if (raw == null) return null;
            if (!CanReconstitute(raw)) return null;

            ModelInterfaceVxi11Server intfc = new ModelInterfaceVxi11Server();

            // common properties...
            IoAgentBase.ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);

            // In case of reconstituting an interface whose AgentName does not match to ours 
            // and that meets VXI-11.x interface condition, let us treat it as our interface 
            // so that it could keep in our database.
            if (string.IsNullOrEmpty(raw.GetString("AgentName")))
            {
                // The record itself is not changed. The claim becomes stored only when the
                // interface is written back, because CreateInterfaceRepresentation always writes
                // this agent's id.
                intfc.AgentName = AgentId;
            }

            // type specific properties...
            intfc.BusAddress = raw.GetInt("BusAddr");
            // Key names here must match those written by CreateInterfaceRepresentation for values
            // to survive a save and reload.
            intfc.LogErrors = raw.GetInt("log_errors");
            intfc.Keysight488AUTOPOLL = raw.GetInt("Agilent488AUTOPOLL");
            intfc.Keysight488EOSChar = raw.GetInt("Agilent488EOSChar");
            intfc.Keysight488EOSrd = raw.GetInt("Agilent488EOSrd");
            intfc.Keysight488EOSwrt = raw.GetInt("Agilent488EOSwrt");
            intfc.Keysight488EOT = raw.GetInt("Agilent488EOT");
            intfc.Keysight488PPollTime = raw.GetInt("Agilent488PPollTime");
            intfc.Keysight488SRE = raw.GetInt("Agilent488SRE");
            intfc.Keysight488Timing = raw.GetInt("Agilent488Timing");
            intfc.Keysight488TMO = raw.GetInt("Agilent488TMO");
            intfc.MultiInst = raw.GetInt("MultiInst");
            intfc.IntfSection = raw.GetString("IntfSection");

            // Freshly loaded interfaces start clean and with device discovery off, whatever the
            // record held.
            intfc.Dirty = false;
            intfc.DeviceDiscoveryEnabled = false;

            return intfc;
        }

        /// <summary>
        /// intentionally not implemented
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            throw new NotSupportedException("this agent does not natively export devices to disk");
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            InterfaceDataRecord nvPairs = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc == null) return nvPairs;

            if (intfc != null)
            {
                IoAgentBase.AddCommonInterfacePropertiesAsNVPairs(intfc, nvPairs);
                // AgentName and VisaIntfType are always written with this agent's values, whatever
                // the interface itself held.
                nvPairs.AddProperty("AgentName", this.AgentId);
                nvPairs.AddProperty("VisaIntfType", this.VisaIntfaceType);
            }

            ModelInterfaceVxi11Server ifVxi11 = intfc as ModelInterfaceVxi11Server;
            // Type-specific keys are written only for Vxi11 server interfaces; other interface
            // types get just the common properties.
            if (ifVxi11 != null)
            {
                nvPairs.AddProperty("BusAddr", ifVxi11.BusAddress.ToString());
                nvPairs.AddProperty("log_errors", ifVxi11.LogErrors.ToString());
                nvPairs.AddProperty("Agilent488BoardNumber", ifVxi11.Keysight488BoardNumber.ToString());
                nvPairs.AddProperty("Agilent488AUTOPOLL", ifVxi11.Keysight488AUTOPOLL.ToString());
                nvPairs.AddProperty("Agilent488EOSChar", ifVxi11.Keysight488EOSChar.ToString());
                nvPairs.AddProperty("Agilent488EOSrd", ifVxi11.Keysight488EOSrd.ToString());
                nvPairs.AddProperty("Agilent488EOSwrt", ifVxi11.Keysight488EOSwrt.ToString());
                nvPairs.AddProperty("Agilent488EOT", ifVxi11.Keysight488EOT.ToString());
                nvPairs.AddProperty("Agilent488PPollTime", ifVxi11.Keysight488PPollTime.ToString());
                nvPairs.AddProperty("Agilent488SRE", ifVxi11.Keysight488SRE.ToString());
                nvPairs.AddProperty("Agilent488Timing", ifVxi11.Keysight488Timing.ToString());
                nvPairs.AddProperty("Agilent488TMO", ifVxi11.Keysight488TMO.ToString());
                nvPairs.AddProperty("MultiInst", ifVxi11.MultiInst.ToString());
                nvPairs.AddProperty("IntfSection", ifVxi11.IntfSection.ToString());
            }

            return nvPairs;
        }

        /// <summary>
        /// intentionally not implemented
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            throw new NotSupportedException("this agent does not natively export devices to disk");
        }

        /// <summary>
        /// Returns every interface GetUnconfiguredInterfaces produced, each marked Dirty so the
        /// caller persists it. Entries flagged Deleted are removal requests, not additions.
        /// </summary>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            List<ModelInterface> interfaces = new List<ModelInterface>();
            var unconfiguredInterfaces = GetUnconfiguredInterfaces(model);
            foreach (var intf in unconfiguredInterfaces)
            {
                intf.Dirty = true;
                interfaces.Add(intf);

                var module = intf as ModelInterfaceVxi11Server;
                if (module != null)
                {
                    var operation = module.Deleted ? "deleting" : "adding";
                    LoggerExtensions.LogInformation(mLogger, $"{"AutoConfigure"}: {operation} {module} (VISA Name={module.VisaName})");
                }
            }

            LoggerExtensions.LogInformation(mLogger, $"returned count = {interfaces.Count}");
            if (interfaces.Count > 0)
            {
                foreach (var intf in interfaces)
                {
                    LoggerExtensions.LogInformation(mLogger, $"interface {intf}");
                }
            }
            return interfaces.ToArray();
        }

        private ModelInterface[] GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            List<ModelInterface> interfacesToAdd = new List<ModelInterface>();

            // Must run first: it sets the presence flag and static driver name that the parameter
            // entry, both dictionaries and GetAvailableInterfaces read.
            CheckForCdfTulipDriver(model);

            if (CdfDriverPresent)
            {
                AddParamsEntry();
                InitializeVXI113Dictionary();
                InitializeVXI112Dictionary();
                // With a null model nothing is returned, even when the driver is present.
                if (model != null)
                {
                    // figure out if we have any of our interfaces configured...
                    List<ModelInterfaceVxi11Server> configuredVxi11Interfaces = new List<ModelInterfaceVxi11Server>();
                    foreach (var intf in model.GetInterfaces())
                    {
                        ModelInterfaceVxi11Server module = intf as ModelInterfaceVxi11Server;
                        if (module != null)
                        {
                            configuredVxi11Interfaces.Add(module);
                        }
                    }
                    // Each available interface is matched against configured ones by IsEquivalent.
                    // If the state is the same, it is skipped. If it differs, a clone of the saved
                    // interface takes the available values through UpdateExistingInterfaceState
                    // and is copied over the available object. That object is still returned,
                    // since notConfigured stays true. With no equivalent, it is returned as new.
                    foreach (var intfAvailable in GetAvailableInterfaces(configuredVxi11Interfaces))
                    {
                        ModelInterfaceVxi11Server avaiblelanIntf = intfAvailable as ModelInterfaceVxi11Server;
                        bool notConfigured = true;
                        foreach (var configIntf in configuredVxi11Interfaces)
                        {
                            if (configIntf.IsEquivalent(avaiblelanIntf))
                            {
                                if (configIntf.IsSameState(avaiblelanIntf))
                                {
                                    notConfigured = false;
                                    break;
                                }
                                else
                                {
                                    var lanSavedConfigIntf = configIntf.Clone() as ModelInterfaceVxi11Server;
                                    UpdateExistingInterfaceState(avaiblelanIntf, lanSavedConfigIntf);
                                    lanSavedConfigIntf.CopyTo(intfAvailable);
                                    break;
                                }
                            }
                        }
                        if (notConfigured)
                        {
                            LoggerExtensions.LogInformation(mLogger, $"{"GetUnconfiguredInterfaces"}: adding visa_name={avaiblelanIntf.VisaName}, sicl_name={avaiblelanIntf.SiclInterfaceId}");
                            interfacesToAdd.Add(intfAvailable);
                        }
                    }

                }
            }
            else
            {
                // Driver missing: every Vxi11 server interface in the model is flagged Failed and
                // Deleted and returned, so the caller removes them.
                DeleteParamEntry();
                foreach (var intf in model.GetInterfaces())
                {
                    ModelInterfaceVxi11Server module = intf as ModelInterfaceVxi11Server;
                    if (module != null)
                    {
                        module.Failed = true;
                        module.Deleted = true;
                        interfacesToAdd.Add(module); // add it to delete it...
                    }
                }
            }
            return interfacesToAdd.ToArray();
        }

        /// <summary>
        /// Copies values from the new interface onto the existing one, with one case per key of the
        /// VXI-11.3 dictionary. String values are copied only when non-empty, so saved strings
        /// survive blanks. Bus address, log errors, discovery, hidden and multi-inst are always
        /// copied. The visaname key covers both VisaInterfaceId and VisaName.
        /// </summary>
        private static void UpdateExistingInterfaceState(ModelInterfaceVxi11Server newInterface, 
            ModelInterfaceVxi11Server exsitingInterface)
        {
            foreach (var key in m_intfVXI113Dictionary.Keys)
            {
                switch (key.ToLowerInvariant())
                {
                case "intfsection":
                    if (!string.IsNullOrEmpty(newInterface.IntfSection))
                    {
                        exsitingInterface.IntfSection = newInterface.IntfSection;
                    }
                    break;
                case "name":
                    if (!string.IsNullOrEmpty(newInterface.SiclInterfaceId))
                    {
                        exsitingInterface.SiclInterfaceId = newInterface.SiclInterfaceId;
                    }
                    break;
                case "visaname":
                    if (!string.IsNullOrEmpty(newInterface.VisaInterfaceId))
                    {
                        exsitingInterface.VisaInterfaceId = newInterface.VisaInterfaceId;
                    }
                    if (!string.IsNullOrEmpty(newInterface.VisaName))
                    {
                        exsitingInterface.VisaName = newInterface.VisaName;
                    }
                    break;
                case "interface":
                    if (!string.IsNullOrEmpty(newInterface.TulipDriverName))
                    {
                        exsitingInterface.TulipDriverName = newInterface.TulipDriverName;
                    }
                    break;
                case "lu":
                    if (!string.IsNullOrEmpty(newInterface.LogicalUnit))
                    {
                        exsitingInterface.LogicalUnit = newInterface.LogicalUnit;
                    }
                    break;
                case "busaddr":
                    exsitingInterface.BusAddress = newInterface.BusAddress;
                    break;
                case "log_errors":
                    exsitingInterface.LogErrors = newInterface.LogErrors;
                    break;
                case "discoverable":
                    exsitingInterface.DeviceDiscoveryEnabled = newInterface.DeviceDiscoveryEnabled;
                    break;
                case "hidden":
                    exsitingInterface.Hidden = newInterface.Hidden;
                    break;
                case "friendlyname":
                    if (!string.IsNullOrEmpty(newInterface.FriendlyName))
                    {
                        exsitingInterface.FriendlyName = newInterface.FriendlyName;
                    }
                    break;
                case "multiinst":
                    exsitingInterface.MultiInst = newInterface.MultiInst;
                    break;
                }
            }
        }

        /// <summary>
        /// Takes interfaces from the first non-empty source: the device IO config file's Vxi11 list
        /// when the file exists, else clones of the configured interfaces, else the two dictionary
        /// defaults. Every result then gets the current static driver name as TulipDriverName,
        /// replacing any value from its source.
        /// </summary>
        private IEnumerable<ModelInterface> GetAvailableInterfaces(ICollection<ModelInterfaceVxi11Server> configuredInterfaces)
        {
            List<ModelInterface> interfacesAvailable = new List<ModelInterface>();

            IDeviceIoConfig deviceIoConfig = mServiceProvider.GetService<IDeviceIoConfig>();
            if (deviceIoConfig != null && deviceIoConfig.ConfigFileExists)
            {
                interfacesAvailable = deviceIoConfig.GetVxi11Interfaces();
            }

            if (interfacesAvailable.Count == 0)
            {
                foreach (var intf in configuredInterfaces)
                {
                    interfacesAvailable.Add(intf.Clone() as ModelInterface);
                }
            }
            if (interfacesAvailable.Count == 0)
            {
                var intf = GetInterfaceFromDictionary(m_intfVXI113Dictionary);
                if (intf != null)
                {
                    interfacesAvailable.Add(intf);
                }
                var intf2 = GetInterfaceFromDictionary(m_intfVXI112Dictionary);
                if (intf2 != null)
                {
                    interfacesAvailable.Add(intf2);
                }
            }
            foreach (var intf in interfacesAvailable)
            {
                if (intf != null)
                {
                    ((ModelInterfaceVxi11Server) intf).TulipDriverName = m_driverName;
                }
            }

            return interfacesAvailable.ToArray();
        }

        /// <summary>
        /// String values are read straight through the indexer, so a missing key throws
        /// KeyNotFoundException. The VISA name fills both VisaInterfaceId and VisaName. With the
        /// VXI-11.3 defaults this yields section INTF297, name inst0, LU 8, bus address 21 and
        /// MultiInst 1.
        /// </summary>
        private ModelInterface GetInterfaceFromDictionary(Dictionary<string, string> dictionary)
        {
            ModelInterfaceVxi11Server intf = null;
            if (dictionary != null)
            {
                intf = new ModelInterfaceVxi11Server();
                intf.IntfSection = dictionary["intfsection"];
                intf.SiclInterfaceId = dictionary["name"];
                intf.VisaInterfaceId = dictionary["visaname"];
                intf.VisaName = dictionary["visaname"];
                intf.TulipDriverName = dictionary["interface"];
                intf.LogicalUnit = dictionary["lu"];
                intf.BusAddress = GetIntFromDictionary(dictionary, "busaddr", 21);
                intf.LogErrors = GetIntFromDictionary(dictionary, "log_errors", 0);
                intf.DeviceDiscoveryEnabled = GetBoolFromDictionary(dictionary, "discoverable", false);
                intf.Hidden = GetBoolFromDictionary(dictionary, "hidden", false);
                intf.FriendlyName = dictionary["friendlyname"];
                intf.MultiInst = GetIntFromDictionary(dictionary, "multiinst", 0);
            }
            return intf;
        }

        private int GetIntFromDictionary(Dictionary<string, string> dictionary, string key, int defaultValue)
        {
            int retVal;
            // The key is lower-cased before lookup. For example, "21" gives 21, while a
            // non-numeric value such as "x" gives the default.
            if (!Int32.TryParse(dictionary[key.ToLower()], out retVal))
            {
                retVal = defaultValue;
            }
            return retVal;
        }

        private bool GetBoolFromDictionary(Dictionary<string, string> dictionary, string key, bool defaultValue)
        {
            bool retVal;
            // Accepts true or false in any letter case, then falls back to an integer where 0 is
            // false and any other number is true; anything else gives the default. For example,
            // "0" gives false, "1" gives true and "abc" gives the default.
            if (!bool.TryParse(dictionary[key.ToLower()], out retVal))
            {
                retVal = defaultValue;
                int intValue;
                if (Int32.TryParse(dictionary[key.ToLower()], out intValue))
                {
                    retVal = intValue == 0 ? false : true;
                }
            }
            return retVal;
        }

        private bool IsValidInterfaceSectionNumber(string sectionName)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(sectionName) == false)
            {
                int sectionNumber;
                const string intfPrefix = "INTF";
                // Skips as many characters as "INTF" has without comparing them, then parses the
                // rest. "INTF297" gives 297, inside 290 to 298, so the result is true; "INTF299"
                // gives false, and null or empty input gives false.
                string numericPart = sectionName.Substring(intfPrefix.Length);
                if (Int32.TryParse(numericPart, out sectionNumber))
                {
                    if (sectionNumber >= MinVxi11IntfSectionNumber && sectionNumber <= MaxVxi11IntfSectionNumber)
                    {
                        retVal = true;
                    }
                }
            }
            return retVal;
        }

        private bool IsSupportedSiclInterfaceId(string siclInterfaceId)
        {
            // Case-insensitive substring match, so "inst0", "GPIB0" and "hpib7" all pass.
            var id = siclInterfaceId.ToLower();
            var retVal = id.IndexOf("inst") >= 0 ||
                              id.IndexOf("gpib") >= 0 ||
                              id.IndexOf("hpib") >= 0;
            return retVal;
        }

        /// <summary>
        /// Does not check that the element still exists; it returns a clone already marked
        /// Verified.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            ModelElement verifiedElement = element.Clone();

            // By default we verify by simply returning the element.  In the derived class you should 
            // provide code that actually verifies or ensures the element is still present
            verifiedElement.Verified = true;

            return verifiedElement;
        }
        #endregion Inherited methods
        #region IManuallyAdd Implementation

        /// <summary>
        /// Manual add is not offered: the device list is empty, the parameter dictionary is empty,
        /// and ConstructElement returns null.
        /// </summary>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            // we don't support manual add ins of any kind by design
            return new List<string>();
        }

        public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
        {
            return new MetaDictionary();
        }

        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            // we don't support manual add ins
            return null;
        }

        #endregion IManuallyAdd

        #region IManageUserEditables Implementation
        /// <summary>
        /// User editing is likewise not offered; only DeleteDevice does any work in this region.
        /// </summary>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            // we don't support user-editable devices by design
            return new List<string>();
        }

        public IMetaDictionary GetEditableParameters(string editableElement, IInstrumentRepository model)
        {
            return new MetaDictionary();
        }

        /// <summary>
        /// intentionally not implemented
        /// </summary>
        /// <param name="editableElement"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            throw new NotSupportedException("this agent does not support the updating of parameters");
        }

        public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
        {
            // Deletion is left entirely to the repository's default handling.
            return model.DefaultDeleteDevice(name);
        }

        #endregion IManageUserEditables
        #endregion

        #region Fields

        /// <summary>
        /// Set once in the constructor; Initialize registers this instance into it.
        /// </summary>
        private readonly IServiceCollection mServices;
        /// <summary>
        /// Services are resolved from this provider at each use, not cached, so a later
        /// registration is picked up on the next call.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        #endregion
    }
}
