using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.DataStore
{
    public class ConfigDataManagerRegistry : IConfigureDataStore
    {
        #region Member variables
        private IServiceProvider mServices;
        private ILogger mLogger;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for Registry Data Manager
        /// </summary>

        public ConfigDataManagerRegistry(System.IServiceProvider container)
        {
            if (container == null) { throw new ArgumentNullException("container"); }

            this.mServices = container;

            var loggerFactory = mServices.GetService<ILoggerFactory>();
            this.mLogger = loggerFactory.CreateLogger<ConfigDataManagerRegistry>();
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// A method to read all the VISA information from the registry.
        /// </summary>
        /// <returns>A ConfigureData object containing the Configuration and Non-Configuration information from the Registry.</returns>
        /// <exception cref="System.Exception">general exception</exception>

        public ConfigureData GetConfigData()
        {
            ConfigureData returnData = new ConfigureData();

            lock (_registryAccessLock)
            {
                using (RegistryAccessor ioRoot = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.All))
                {
                    string[] ioRootSubNames = ioRoot.GetSubKeyNames();
                    if (ioRootSubNames.Length == 0)
                    {
                        return returnData; // Hay folks don't have Tulip installed
                    }

                    ReadConfigAgentMap(returnData, ioRoot);

                    for (int i = 0; i < ioRootSubNames.Length; i++)
                    {
                        string currentSubkeyName = ioRootSubNames[i].ToUpper();
                        if (currentSubkeyName.StartsWith("INTF"))
                        {
                            using (IRegistryAccessor intf = ioRoot.OpenSubkey(currentSubkeyName))
                            {
                                if (intf != null)
                                {
                                    // Create and Add just the IntfRecord with its addresses as properties
                                    InterfaceDataRecord interfaceRecord = this.CreateInterfaceRecordFromRegistryKey(intf, returnData, currentSubkeyName);
                                    if (interfaceRecord != null)
                                    {
                                        returnData.AddInterface(interfaceRecord.PersistentId, interfaceRecord);
                                        // Create and Add the InterfaceRecords with its addresses as addresses AND Devices 
                                        // as DeviceDataRecords
                                        ReadVisaDevicesAndConvertToCanonicalForm(intf, returnData, interfaceRecord);
                                    }
                                }
                            }
                        }
                    }
                    ReadVisaAndSiclAliases(returnData, ioRoot);
                }
            }
            return returnData;
        }

        /// <summary>
        /// A method to delete an a configuration item from the registry based on a unique 'key'.
        /// </summary>
        /// <param name="persistedId">A generic unique string to find the 'record' to be deleted.</param>

        public void DeleteConfigElement(string persistedId)
        {
            lock (_registryAccessLock)
            {
                // Try to delete an INTF or DEVICE first. If nothing but found try to find and delete an alias
                if (!this.TryDeleteDevice(persistedId))
                {
                    this.DeleteVisaAndSiclAlias(persistedId);
                }
            }
        }

        /// <summary>
        /// A method to create a new configuration record of the supported type.
        /// </summary>
        /// <param name="elements">The new record(s) to be saved to the database</param>

        public void AddConfigData(ConfigureData elements)
        {
            this.AddOrUpdateConfigData(elements, true);
        }

        /// <summary>
        /// A method to change an existing configuration record of the supported type in the database.
        /// </summary>
        /// <param name="elements">The record(s) to be updated in the database</param>
        public void UpdateConfigData(ConfigureData elements)
        {
            this.AddOrUpdateConfigData(elements, false);
        }

        /// <summary>
        /// Remove temporary devices left in the registry by another server instance
        /// </summary>
        public void RemoveTemporaryDevices()
        {
            var actualConfigData = this.GetConfigData();
            var allDevices = actualConfigData.AllDevices();
            foreach (var device in allDevices)
            {
                var persistedId = device.GetProperty("PersistentId");
                var staticallyDefined = device.GetBool("StaticallyDefined");

                if (staticallyDefined == false)
                {
                    this.DeleteConfigElement(persistedId);
                }
            }
        }

        #endregion
        #region Private methods

        private void AddOrUpdateConfigData(ConfigureData elements, bool createNew)
        {
            lock (_registryAccessLock)
            {
                // Open a 'root key' which varies with platform
                using (RegistryAccessor ioRoot = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.All))
                {
                    IEnumerable<AliasDataRecord> aliasRecordArray = elements.AllAliases();
                    IEnumerable<InterfaceDataRecord> interfaceRecordArray = elements.AllInterfaces();
                    IEnumerable<DeviceDataRecord> deviceRecordArray = elements.AllDevices();

                    SaveAliasRecords(ioRoot, aliasRecordArray, createNew);

                    if (interfaceRecordArray.Any() || deviceRecordArray.Any())
                    {
                        List<string> intfSectionList;
                        Dictionary<string, InterfaceDataRecord> regIntfDictionary; // key is _INTFx section name, value is the data on it from the registry  
                        Dictionary<string, string> persistentIdDictionary;  // key is persistent hash id; value is _INTFx section name

                        this.ReadRegistryData(ioRoot, out intfSectionList, out regIntfDictionary, out persistentIdDictionary);

                        // Create a dictionary for the devices (were instruments) and a map so devices names lead us back to the interface names
                        this.SaveInterfaceRecords(ioRoot, interfaceRecordArray, intfSectionList, regIntfDictionary, persistentIdDictionary, createNew);
                        this.SaveDeviceRecords(ioRoot, deviceRecordArray, persistentIdDictionary, createNew);
                    }
                }
            }
        }

        /// <summary>
        /// Create a well-formed (namely PersistedId-ed) InterfaceDataRecord from an IntfX section in the registry
        /// </summary>
        /// <param name="intfReg">The IRegistryAccessor that points to the interface section within the registry</param>
        /// <param name="config">A ConfigureData object that has already loaded with the config map from the registry</param>
        /// <param name="intfSectionName">The name of the section(s) in the registry</param>
        /// <returns>an InterfaceDataRecord which has been created and partially filled</returns>
        private InterfaceDataRecord CreateInterfaceRecordFromRegistryKey(IRegistryAccessor intfReg, ConfigureData config, string intfSectionName)
        {
            InterfaceDataRecord returnIntfc = new InterfaceDataRecord(System.Guid.NewGuid().ToString());

            returnIntfc.AddProperty("IntfSection", intfSectionName);

            this.ReadAllProperties(intfReg, returnIntfc);

            this.AddInterfaceResourceProperties(intfReg, returnIntfc);

            // Set the TulipDriverName (from getValue Interface) to AgentName, look up the actual agent id from DriverToAgentMappings table 
            string tulipDriverName = returnIntfc.GetProperty("Interface");
            if (!string.IsNullOrEmpty(tulipDriverName))
            {
                // Interface value in the registry is actually the name of the driver 
                string agentId = config.GetConfigAgent(tulipDriverName);
                returnIntfc.AddProperty("Interface", agentId);
                string actualAgentId = GetAgentId(agentId);
                if (!string.IsNullOrEmpty(actualAgentId))
                {
                    returnIntfc.AddProperty("AgentName", actualAgentId);
                }
            }

            // Give it a properly generated PersistentId (if it has one in the registry - load it)
            string persistentId = returnIntfc.GetProperty("PersistentId");
            if (!string.IsNullOrEmpty(persistentId))
            {
                returnIntfc.AddProperty("PersistentId", persistentId);
            }

            string visaName = returnIntfc.GetString("VisaName");
            if (string.IsNullOrEmpty(visaName))
            {
                string name = returnIntfc.GetString("Name");
                if (!string.IsNullOrEmpty(name))
                {
                    returnIntfc.AddProperty("VisaName", name.ToUpper());
                    returnIntfc.AddProperty("VisaIntfType", "unknown");
                }
                else
                {
                    var msg = string.Format("Missing '{0}' and '{1}'. Corrupt INTF section {2} skipped and available for re-use.", "VisaName", "Name", intfSectionName);
                    mLogger.LogError(msg);
                    returnIntfc = null;
                }
            }
            else
            {
                string visaIntfType = returnIntfc.GetString("VisaIntfType");
                if (string.IsNullOrEmpty(visaIntfType))
                {
                    returnIntfc.AddProperty("VisaIntfType", "unknown");
                }
            }

            return returnIntfc;
        }

        /// <summary>
        /// Check for the IntfcResource subkey (exists only on eth based interfaces) and add those properties to the already existing interface properties
        /// </summary>
        /// <param name="intfReg">Interface section within the registry</param>
        /// <param name="intfc">The interface record being built</param>
        private void AddInterfaceResourceProperties(IRegistryAccessor intfReg, InterfaceDataRecord intfc)
        {
            // loop through looking for intefaceresource for vxi11 ethernet devices
            string[] intfKeyList = intfReg.GetSubKeyNames();
            foreach (string key in intfKeyList)
            {
                if (key.Equals("visaintfrsrc", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    IRegistryAccessor vxi11Reg = intfReg.OpenSubkey(key);
                    foreach (string subkey in vxi11Reg.GetSubKeyNames())
                    {
                        using (IRegistryAccessor visaRsrc = vxi11Reg.OpenSubkey(subkey))
                        {
                            if (visaRsrc.GetValue("Prefix", string.Empty).Equals("INTFC", System.StringComparison.InvariantCultureIgnoreCase))
                            {
                                ReadAllProperties(visaRsrc, intfc);
                            }
                        }
                    }
                    vxi11Reg.Dispose();
                    break;
                }
            }
        }

        /// <summary>
        /// Write or update all the interfaces to the registry
        /// </summary>
        /// <param name="ioRoot">The Root of the registry structure for IO</param>
        /// <param name="interfaceRecordArray">An IEnumerable of the interface records to be added or updated</param>
        /// <param name="intfSectionList">A list of all the IntfX sections found in the registry</param>
        /// <param name="regIntfDictionary">
        /// A dictionary (key = _INTFx section name) of the interfaces that exist in the registry (value = interface record) 
        /// used to determine existence or 'create new'
        /// </param>
        /// <param name="persistentIdDictionary">A dictionary (key = persistent hash id, value = _INTFx section name) of the P.ID from the registry</param>
        /// <param name="createNew">A boolean indicating if the attempt to save is a new record or an existing one</param>
        private void SaveInterfaceRecords(IRegistryAccessor ioRoot, IEnumerable<InterfaceDataRecord> interfaceRecordArray, List<string> intfSectionList, Dictionary<string, InterfaceDataRecord> regIntfDictionary, Dictionary<string, string> persistentIdDictionary, bool createNew)
        {
            foreach (InterfaceDataRecord intfRecord in interfaceRecordArray)
            {
                string intfSectionName = string.Empty;
                bool intfSectionNameFoundInRegistry = false;

                // PersistentId should never be null or zero length - its our UI key that should be written to the registry
                // and always sent down to us for Update and Delete
                string persistentId = intfRecord.PersistentId.ToUpperInvariant();
                if (!string.IsNullOrEmpty(persistentId))
                {
                    // Is the Persistent(UI key) found in the registry pulled in at the top of this handler?
                    if (persistentIdDictionary.ContainsKey(persistentId))
                    {
                        intfSectionName = persistentIdDictionary[persistentId];
                        intfSectionNameFoundInRegistry = true;
                    }
                    else
                    {
                        // PersistentId not found in the registry - perhaps this is the first time this record has been written
                        // so look for a visaid and ioagent match
                        intfSectionNameFoundInRegistry = this.FindRegistryMatch(intfRecord, regIntfDictionary, out intfSectionName);
                        if (!intfSectionNameFoundInRegistry)
                        {
                            // Once written the interface section name must not change for the remainder of its life
                            // since we use the interface section name as part of our device ids
                            intfSectionName = intfRecord.GetProperty("IntfSection");
                        }
                    }
                }
                else
                {
                    string intfIdString = GetInterfaceIdString(intfRecord);
                    string message = string.Format("No PersistentId found for {0}: This should never occur!", intfIdString);
                    this.mLogger.LogInformation(message);
                    throw new System.ApplicationException(message);
                }

                // Did we find a match of any sort?
                if (createNew & intfSectionNameFoundInRegistry)
                {
                    string iface = GetInterfaceIdString(intfRecord);
                    string message = string.Format("Cannot add: {0} already exists.", intfSectionName);
                    mLogger.LogInformation(message);
                    createNew = false;
                }
                else if (!createNew && !intfSectionNameFoundInRegistry)
                {
                    string iface = GetInterfaceIdString(intfRecord);
                    string message = string.Format("Cannot update: {0} does not exists.", intfSectionName);
                    mLogger.LogInformation(message);
                    createNew = true;
                }

                // Use the section name returned by find match if found or continue to use the persistenid found match if possible
                if (createNew)
                {
                    // get a new IntfX section name available from the registry
                    intfSectionName = this.GetAvailableIntfSectionName(intfSectionName, intfSectionList);

                    // Write the new record
                    using (IRegistryAccessor intfReg = ioRoot.CreateSubKey(intfSectionName))
                    {
                        if (intfReg == null)
                        {
                            string iface = GetInterfaceIdString(intfRecord);
                            throw new System.ApplicationException(string.Format("Unable to create registry key {0} ({1})", intfSectionName, iface));
                        }

                        // Recreate the record's IntfSection in case the section name has changed
                        intfRecord.AddProperty("IntfSection", intfSectionName);

                        // Write the value AND add the persistentId -> intfSectionName to the dictionary which is subloaded inside
                        this.WriteAllInterfaceProperties(intfReg, intfSectionName, intfRecord, persistentIdDictionary);
                    }
                }
                else
                {
                    // update the existing registry for the section name that was found 
                    using (IRegistryAccessor intfReg = ioRoot.OpenSubkey(intfSectionName))
                    {
                        if (intfReg == null)
                        {
                            string iface = GetInterfaceIdString(intfRecord);
                            throw new System.ApplicationException(string.Format("Unable to open registry key {0} ({1})", intfSectionName, iface));
                        }
                        {
                            // delete all the current values - subkeys are deleted in the methods below depending on AgentName
                            string[] intfcValueNames = intfReg.GetValueNames();
                            foreach (string valueName in intfcValueNames)
                            {
                                intfReg.DeleteValue(valueName);
                            }

                            // Recreate the record's IntfSection in case the section name has changed
                            intfRecord.AddProperty("IntfSection", intfSectionName);

                            // Write the value AND add the persistentId -> intfSectionName to the dictionary which is subloaded inside
                            this.WriteAllInterfaceProperties(intfReg, intfSectionName, intfRecord, persistentIdDictionary);

                            // delete the agent specific subkeys
                            if (intfRecord.AgentName != "IoAgentVxi11Server")
                            {
                                intfReg.DeleteSubKeyTree("VisaDev");
                                intfReg.DeleteSubKeyTree("VisaIntfRsrc");
                            }
                            intfReg.DeleteSubKeyTree("Usb488Devices");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the string that is the interface.  If no interface properties found, just get the persistent id
        /// </summary>
        /// <param name="interfaceRecord"></param>
        /// <returns></returns>
        private static string GetInterfaceIdString(InterfaceDataRecord interfaceRecord)
        {
            string intfIdString = interfaceRecord.GetProperty("VisaName");
            if (intfIdString == string.Empty)
            {
                intfIdString = interfaceRecord.GetProperty("Name");
                if (intfIdString == string.Empty)
                {
                    intfIdString = interfaceRecord.PersistentId;
                }
            }
            return intfIdString;
        }

        /// <summary>
        /// Try to find a match based on interface.
        /// Can only write 1, eth, gateway or serial device while other local write as many devices as
        /// will update (same interface) is supported
        /// Match is to agent and name but not to persisted id - ie we assume we are not changing the identity, but adding a new device
        /// </summary>
        /// <param name="intfRecord"></param>
        /// <param name="regIntfDictionary"></param>
        /// <param name="intfSectionName"></param>
        /// <returns>indication if found</returns>
        private bool FindRegistryMatch(InterfaceDataRecord intfRecord, Dictionary<string, InterfaceDataRecord> regIntfDictionary, out string intfSectionName)
        {
            bool foundMatch = false;
            intfSectionName = string.Empty;

            foreach (KeyValuePair<string, InterfaceDataRecord> kvp in regIntfDictionary)
            {
                InterfaceDataRecord regIntfRecord = kvp.Value;

                string regAgent = regIntfRecord.GetProperty("Interface", string.Empty);
                string regID = regIntfRecord.GetProperty("VisaName", string.Empty);
                if (regID == string.Empty)
                {
                    regID = regIntfRecord.GetProperty("Name", string.Empty);
                }

                string intfAgent = intfRecord.GetProperty("Interface", string.Empty);
                string intfID = GetInterfaceIdString(intfRecord);

                if (regAgent == intfAgent && regID == intfID)
                {
                    intfSectionName = kvp.Key;
                    foundMatch = true;
                    break;
                }
            }
            return foundMatch;
        }

        /// <summary>
        /// Save all the device records to the registry
        /// </summary>
        /// <param name="ioRoot">The registry root for IO</param>
        /// <param name="deviceRecordArray"> An enumerable of DeviceDataRecords for instruments</param>
        /// <param name="parentIdDictionary">a dictionary of InterfaceDataRecords (keyed on persistentId)</param>
        /// <param name="createNew">A boolean indicating if the attempt to save is a new record or an existing one</param>
        private void SaveDeviceRecords(IRegistryAccessor ioRoot, IEnumerable<DeviceDataRecord> deviceRecordArray, Dictionary<string, string> parentIdDictionary, bool createNew)
        {
            foreach (DeviceDataRecord instr in deviceRecordArray)
            {
                bool passFilter = true;
                if (instr.GetProperty("VisaInterfaceId", string.Empty).ToLower().IndexOf("pxi") >= 0)
                {
                    int addrFormat = 1;
                    if (int.TryParse(instr.GetProperty("AddressFormat", string.Empty), out addrFormat))
                    {
                        if (addrFormat != 1)
                        {
                            passFilter = false;
                        }
                    }
                }

                if (passFilter)
                {
                    string visaAddress = instr.GetProperty("VisaAddress", string.Empty);
                    if (visaAddress != string.Empty)
                    {
                        // delete all the values and subtrees under this device record - we will be adding them throughout this routine
                        // if we don't delete them and the record didn't have 'has', 'subaddr' and 'devicename' values, it will keep those
                        // just deleting saves clobbering one by one
                        string persistedId = instr.GetProperty("PersistentId", string.Empty);

                        int lastIndexofAsterisk = visaAddress.IndexOf("::");
                        lastIndexofAsterisk = lastIndexofAsterisk < 0 ? 0 : lastIndexofAsterisk + 2;
                        string busAddress = visaAddress.Substring(lastIndexofAsterisk);

                        string instrParentIdKey = instr.ParentId.ToUpperInvariant();
                        if (parentIdDictionary.ContainsKey(instrParentIdKey))
                        {
                            this.TryDeleteDevice(persistedId);
                            string parentName = parentIdDictionary[instrParentIdKey];
                            using (IRegistryAccessor intfRecord = ioRoot.OpenSubkey(parentName))
                            {
                                if (intfRecord == null)
                                {
                                    continue;
                                }

                                if (intfRecord.SubKeyExists("VISADev"))
                                {
                                    intfRecord.DeleteSubKeyTree("VISADev");
                                }

                                using (IRegistryAccessor instrRecord = intfRecord.CreateSubKey(busAddress))
                                {
                                    if (instrRecord == null)
                                    {
                                        continue;
                                    }

                                    this.WriteAllProperties(instrRecord, instr);
                                }
                            }
                        }
                        else
                        {
                            if (visaAddress == string.Empty)
                            {
                                visaAddress = instr.Key;
                            }
                            mLogger.LogInformation(string.Format("No parentId found for device {0}", visaAddress));
                        }
                    }
                    else
                    {
                        mLogger.LogInformation(string.Format("No VisaAddress for device {0}", instr.Key));
                    }
                }
            }
        }

        /// <summary>
        /// Try to delete a device in the registry via its persistedId
        /// </summary>
        /// <param name="persistedId">the id of the device record to find in the registry and delete</param>
        /// <returns>true if deleted, false if not found in the registry or nothing to do</returns>
        private bool TryDeleteDevice(string persistedId)
        {
            bool wasDeleted = false;
            string regKeyName = string.Empty;
            if (string.IsNullOrEmpty(persistedId))
            {
                return wasDeleted;
            }
            using (IRegistryAccessor regKey = this.GetRegistryFromPersistedId(persistedId, out regKeyName))
            {
                if (regKey != null && !string.IsNullOrEmpty(regKeyName))
                {
                    regKey.DeleteSubKeyTree(regKeyName);
                    wasDeleted = true;
                }
            }
            return wasDeleted;
        }
        /// <summary>
        /// Save all the alias records to the registry
        /// </summary>
        /// <param name="ioRoot">The registry root for IO</param>
        /// <param name="aliasRecords">An IEnumerable of AliasDataRecords to be written to the registry</param>
        /// <param name="createNew">A boolean indicating if the attempt to save is a new record or an existing one</param>
        private void SaveAliasRecords(IRegistryAccessor ioRoot, IEnumerable<AliasDataRecord> aliasRecords, bool createNew)
        {
            if (aliasRecords.Any())
            {
                using (IRegistryAccessor visaAliasKey = ioRoot.CreateSubKey(VisaAliasRegistryKey))
                using (IRegistryAccessor siclAliasKey = ioRoot.CreateSubKey(SiclAliasRegistryKey))
                {
                    foreach (AliasDataRecord alias in aliasRecords)
                    {
                        this.SaveVisaAndSiclAlias(alias, visaAliasKey, siclAliasKey);
                    }
                }
            }
        }
        /// <summary>
        /// Read the registry data to handle reading duplicates and blank properties
        /// </summary>
        /// <param name="ioRoot">The registry root for IO</param>
        /// <param name="regIntfSectionNameList">A list of the interface registry sections</param>
        /// <param name="regIntfDictionary">
        /// A dictionary (key = _INTFx section name) of the interfaces that exist in the registry (value = interface record) 
        /// used to determine existence or 'create new'
        /// </param>
        /// <param name="persistentIdDictionary">
        /// A dictionary (key = persistent hash id, value = _INTFx section name) of the P.ID from the registry
        /// </param>
        private void ReadRegistryData(IRegistryAccessor ioRoot, out List<string> regIntfSectionNameList, out Dictionary<string, InterfaceDataRecord> regIntfDictionary, out Dictionary<string, string> persistentIdDictionary)
        {
            regIntfSectionNameList = new List<string>();
            regIntfDictionary = new Dictionary<string, InterfaceDataRecord>(StringComparer.OrdinalIgnoreCase);
            persistentIdDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            ConfigureData configData = new ConfigureData();
            this.ReadConfigAgentMap(configData, ioRoot);
            string[] ioRootSubNames = ioRoot.GetSubKeyNames();
            foreach (string subKeyName in ioRootSubNames)
            {
                string intfSectionName = subKeyName.ToUpperInvariant();
                if (intfSectionName.StartsWith("INTF"))
                {
                    using (IRegistryAccessor intfSubkey = ioRoot.OpenSubkey(intfSectionName))
                    {
                        if (intfSubkey != null)
                        {
                            InterfaceDataRecord intfRecord = this.CreateInterfaceRecordFromRegistryKey(intfSubkey, configData, intfSectionName);
                            if (intfRecord != null)
                            {
                                // Add the names to the non-dupe registry section dictionary - protect against dupes - if any are found by reading, log them
                                if (!regIntfDictionary.ContainsKey(intfSectionName))
                                {
                                    regIntfDictionary.Add(intfSectionName, intfRecord);
                                }
                                else
                                {
                                    mLogger.LogInformation(string.Format("Duplicate {0} section in registry.  This should never happen!", intfSectionName));
                                }

                                regIntfSectionNameList.Add(intfSectionName);

                                // Add the PersistentId value to the persistentIdDictionary if not already there
                                string persistentId = intfRecord.PersistentId.ToUpperInvariant();
                                if (!persistentIdDictionary.ContainsKey(persistentId))
                                {
                                    persistentIdDictionary.Add(persistentId, intfSectionName);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the next free IntfX section available in the registry
        /// </summary>
        /// <param name="preferredIntfName">The preferred name in the event it isn't used - if it is tried to find a free section from the preferred number first</param>
        /// <param name="intfSectionList">a list of the currently registry sections including the reserved ones that we already determined for the upcoming operation</param>
        /// <returns>The next available unreserved in the registry IntfX section name</returns>
        private string GetAvailableIntfSectionName(string preferredIntfName, List<string> intfSectionList)
        {
            // Can probably have it hop to some other value number if its the persistentId
            string intfSecName = string.Empty;

            int startingCount = 0;
            int maxCount = 999;
            bool foundFreeSection = false;
            // get a valid number from the preferredSectionName and start at that point
            int count;
            if (!string.IsNullOrEmpty(preferredIntfName) && preferredIntfName.StartsWith("INTF") && int.TryParse(preferredIntfName.Substring(4), out count))
            {
                startingCount = count;
            }
            while (startingCount <= maxCount)
            {
                intfSecName = string.Format("INTF{0}", startingCount);
                if (!intfSectionList.Contains(intfSecName))
                {
                    foundFreeSection = true;
                    intfSectionList.Add(intfSecName);
                    break;
                }
                startingCount++;
            }

            if (!foundFreeSection)
            {
                intfSecName = string.Empty;
                throw new System.ApplicationException(string.Format("Number of INTF sections exceeds {0}.", maxCount));
            }
            return intfSecName;
        }

        /// <summary>
        /// Read the Aliases (Tulip -> Plugin agent ID) From the registry.
        /// </summary>
        private void ReadConfigAgentMap(ConfigureData config, IRegistryAccessor root)
        {
            using (IRegistryAccessor tulipMap = root.OpenSubkey("Aliases"))
            {
                if (tulipMap == null) { return; }
                foreach (string tulipId in tulipMap.GetValueNames())
                {
                    string driverName = tulipMap.GetValueObject(tulipId).ToString();
                    config.AddConfigAgentMapping(tulipId, driverName);
                }
                // Add mapping for .snp file compatibility which uses "aglansvr" as the VisaName for VXI-11 devices.  This can be removed
                // after provider for Keysight IO Libraries has been updated to VISA 5.3.0
                config.AddConfigAgentMapping("aglansvr", "RemoteIOServer");
            }
        }


        /// <summary>
        /// Read VISA aliases ("VISADevices" key) and SICL aliases ("Devices" key) from the registry.  
        /// Both are used to associated registered VISA names with VISA addresses.
        /// </summary>
        /// <param name="config">The ConfigureData object which is used to hold the information that should be in the registry</param>
        /// <param name="root">The registry root to be able to find the aliases keys</param>
        private void ReadVisaAndSiclAliases(ConfigureData config, IRegistryAccessor root)
        {
            using (IRegistryAccessor visaAliasKey = root.OpenSubkey(VisaAliasRegistryKey))
            {
                if (visaAliasKey == null)
                {
                    return;
                }
                foreach (var aliasName in visaAliasKey.GetValueNames())
                {
                    if (aliasName != string.Empty)
                    {
                        var valueObject = visaAliasKey.GetValueObject(aliasName);
                        string visaAliasValue = valueObject != null ? valueObject.ToString() : string.Empty;

                        if (visaAliasValue.ToLower().Contains("usb"))
                        {
                            // Hack work around since USB instrument VISA resource names must end in uppercase INSTR, i.e. USB0::0x01::0x04::INSTR but users may register them lowercase instr
                            int indexOfLastAddress = visaAliasValue.LastIndexOf("::");
                            int indexOfFirstAddress = indexOfLastAddress > 0 ? visaAliasValue.LastIndexOf("::", indexOfLastAddress) : -1;
                            if (indexOfLastAddress > 0 && indexOfFirstAddress > 0)
                            {
                                var address = visaAliasValue.Substring(indexOfLastAddress + 2);
                                visaAliasValue = visaAliasValue.Substring(0, indexOfLastAddress + 2) + address.ToUpper();
                            }
                        }
                        if (!string.IsNullOrEmpty(visaAliasValue))
                        {
                            var record = new AliasDataRecord(aliasName, visaAliasValue);
                            config.AddAlias(aliasName, record);
                        }
                    }
                }
            }

            using (IRegistryAccessor siclAliasKey = root.OpenSubkey(SiclAliasRegistryKey))
            {
                if (siclAliasKey == null)
                {
                    return;
                }

                foreach (var aliasName in siclAliasKey.GetValueNames())
                {
                    if (aliasName != string.Empty)
                    {
                        var valueObject = siclAliasKey.GetValueObject(aliasName);
                        string siclAliasValue = valueObject != null ? valueObject.ToString() : string.Empty;
                        if (!string.IsNullOrEmpty(siclAliasValue))
                        {
                            AddSiclAlias(aliasName, siclAliasValue, config);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Write a single alias value and name to the registry
        /// </summary>
        /// <param name="aliasRecord">An AliasDataRecord with the values to be written to the registry</param>
        /// <param name="visaAliasKey">The VISA style alias subkey of the registry</param>
        /// <param name="siclAliasKey">The SICL style alias subkey of the registry</param>
        private void SaveVisaAndSiclAlias(AliasDataRecord aliasRecord, IRegistryAccessor visaAliasKey, IRegistryAccessor siclAliasKey)
        {
            if (aliasRecord.VisaId != string.Empty)
            {
                visaAliasKey.SetValue(aliasRecord.Name, aliasRecord.VisaId);
            }
            else
            {
                visaAliasKey.DeleteValue(aliasRecord.Name);
            }

            if (aliasRecord.SiclId != string.Empty)
            {
                siclAliasKey.SetValue(aliasRecord.Name, aliasRecord.SiclId);
            }
            else
            {
                siclAliasKey.DeleteValue(aliasRecord.Name);
            }
        }

        /// <summary>
        /// Delete the aliases from the registry
        /// </summary>
        /// <param name="aliasName">the alias being deleted</param>
        private void DeleteVisaAndSiclAlias(string aliasName)
        {
            using (var root = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.All))
            {
                if (root != null)
                {
                    using (var siclAliasKey = root.OpenSubkey(SiclAliasRegistryKey))
                    {
                        if (siclAliasKey != null)
                        {
                            siclAliasKey.DeleteValue(aliasName);
                        }
                    }
                    using (var visaAliasKey = root.OpenSubkey(VisaAliasRegistryKey))
                    {
                        if (visaAliasKey != null)
                        {
                            visaAliasKey.DeleteValue(aliasName);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Get the registry based on a persistentid 
        /// </summary>
        /// <param name="persistentId">a persitentId is a hashed value based on information stored in the interface section</param>
        /// <param name="keyName">the name of the device key if the persistentId correlates to a device</param>
        /// <returns>a IRegistryAccessor</returns>
        private IRegistryAccessor GetRegistryFromPersistedId(string persistentId, out string keyName)
        {
            IRegistryAccessor regKey = null;
            keyName = string.Empty;

            using (RegistryAccessor ioRoot = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.All))
            {
                if (ioRoot != null)
                {
                    bool keyFound = false;
                    string[] ioRootSubNames = ioRoot.GetSubKeyNames();
                    List<string> intfSections = new List<string>();

                    foreach (string subKeyName in ioRootSubNames)
                    {
                        if (subKeyName.StartsWith("INTF"))
                        {
                            intfSections.Add(subKeyName);
                            IRegistryAccessor intfReg = ioRoot.OpenSubkey(subKeyName);
                            if (intfReg != null && intfReg.GetValue("PersistentId", string.Empty).ToLowerInvariant() == persistentId.ToLowerInvariant())
                            {
                                intfReg.Dispose();
                                keyFound = true;
                                regKey = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.All);
                                keyName = subKeyName;
                                break;
                            }
                            if (!keyFound)
                            {
                                // Look for devices. Devices can have devices e.g. OpenDAQ so recurse
                                keyFound = PersistentIdFound(persistentId, intfReg, out regKey, out keyName);
                                if (!keyFound && intfReg != null)
                                {
                                    intfReg.Dispose();
                                }
                            }
                            if (keyFound)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return regKey;
        }

        private bool PersistentIdFound(string persistentId, IRegistryAccessor parentKey, out IRegistryAccessor regKey, out string regKeyName)
        {
            bool keyFound = false;
            regKey = null;
            regKeyName = string.Empty;

            foreach (string subKeyName in parentKey.GetSubKeyNames())
            {
                using (IRegistryAccessor subKey = parentKey.OpenSubkey(subKeyName))
                {
                    if (subKey != null &&
                    subKey.GetValue("PersistentId", string.Empty).ToLowerInvariant() == persistentId.ToLowerInvariant())
                    {
                        // this is a port definition - get the name and skip the device frame
                        keyFound = true;
                        regKey = parentKey;
                        regKeyName = subKeyName;
                        break;
                    }
                }
            }
            return keyFound;
        }

        /// <summary>
        /// Add a SICL alias to the configuration
        /// </summary>
        /// <param name="id">the name of the alias to add</param>
        /// <param name="siclId">the sicl name that maps to the id</param>
        /// <param name="config">the ConfigureData object to put data into to save</param>
        /// <exception cref="System.ApplicationException">Missing or invalid id key</exception>
        public void AddSiclAlias(string id, string siclId, ConfigureData config)
        {
            if (id == null || id.Length == 0) { throw new System.ApplicationException("Missing or invalid id key"); }

            IEnumerable<string> aliasIds = config.AllAliasIds();

            string idName = id.ToUpperInvariant();
            bool foundAlias = false;
            foreach (string alias in aliasIds)
            {
                if (alias == idName)
                {
                    config.GetAlias(idName).SiclId = siclId;
                    foundAlias = true;
                    break;
                }
            }
            if (!foundAlias)
            {
                AliasDataRecord vas = new AliasDataRecord(id, string.Empty);
                vas.SiclId = siclId;
                config.AddAlias(idName, vas);
            }
        }

        /// <summary>
        /// Display ConfigureData and NonconfigData to the console if verbose is set
        /// </summary>
        /// <param name="configData"></param>
        /// <param name="nonconfigData"></param>
        /// <param name="verbose"></param>
        public static void DisplayRegistryData(ConfigureData configData, NonconfigData nonconfigData, bool verbose)
        {
            if (!verbose)
            {
                return;
            }

            System.Console.WriteLine("========== Registry Data ==========");
            IEnumerable<InterfaceDataRecord> interfaces = configData.AllInterfaces();
            IEnumerable<DeviceDataRecord> devices = configData.AllDevices();
            IEnumerable<AliasDataRecord> aliases = configData.AllAliases();

            System.Console.WriteLine("Interfaces:");
            foreach (InterfaceDataRecord intfc in interfaces)
            {
                var intfSection = intfc.Properties["IntfSection"];
                foreach (var prop in intfc.Properties)
                {
                    System.Console.WriteLine("{0,-7} {1,-25} {2}", intfSection, prop.Key, prop.Value);
                }
                System.Console.WriteLine();
            }

            System.Console.WriteLine("Devices:");
            foreach (DeviceDataRecord device in devices)
            {
                var intfSection = device.Properties["IntfSection"];
                var visaAddress = device.Properties["VisaAddress"];
                var deviceType = device.Type;
                foreach (var prop in device.Properties)
                {
                    System.Console.WriteLine("{0,-25} {1,-25} {2}", visaAddress, prop.Key, prop.Value);
                }
                System.Console.WriteLine();
            }

            System.Console.WriteLine("Aliases:");
            foreach (AliasDataRecord alias in aliases)
            {
                string aliasValue = alias.VisaId;
                string aliasName = alias.Name;
                System.Console.WriteLine("{0,-25} {1}", aliasValue, aliasName);
            }
            System.Console.WriteLine();

            System.Console.WriteLine("DorbelioData (CurrentVersion key):");
            foreach (string key in nonconfigData.AllDorbelioInfoKeys())
            {
                System.Console.WriteLine("   {0,-25} {1}", key, nonconfigData.GetDorbelioInfo(key, string.Empty));
            }
            System.Console.WriteLine();

            System.Console.WriteLine("VisaInfo:");
            foreach (string key in nonconfigData.AllVisaInfoKeys())
            {
                System.Console.WriteLine("   {0,-25} {1}", key, nonconfigData.GetVisaInfo(key, string.Empty));
            }
            System.Console.WriteLine();

            System.Console.WriteLine("TulipParamInfo:");
            foreach (string key in nonconfigData.AllTulipParamKeys())
            {
                System.Console.WriteLine("   {0,-25} {1}", key, nonconfigData.GetTulipParam(key));
            }
            System.Console.WriteLine();

            System.Console.WriteLine("ConfigAgentMap (Aliases key):");
            foreach (string key in configData.AllConfigMapKeys())
            {
                System.Console.WriteLine("   {0,-25} {1}", key, configData.GetConfigAgent(key));
            }
            System.Console.WriteLine();
        }
        #endregion


        #region Private methods

        /// <summary>
        /// Read all values of a registry section into the properties of a record
        /// </summary>
        /// <param name="section">registry section to read</param>
        /// <param name="propertyHolder">record that receives the values as properties</param>
        private void ReadAllProperties(IRegistryAccessor section, ConfigDataRecord propertyHolder)
        {
            string[] valueNames = section.GetValueNames();
            foreach (string name in valueNames)
            {
                string valueString = section.GetValue(name, string.Empty);
                propertyHolder.AddProperty(name, valueString);
            }
        }

        private void WriteAllProperties(IRegistryAccessor regKey, ConfigDataRecord configRecord)
        {
            List<string> keys = configRecord.GetAllPropertyNames();
            foreach (string name in keys)
            {
                var value = configRecord.GetProperty(name);
                if (!string.IsNullOrEmpty(value))
                {
                    regKey.SetValue(name, value);
                }
            }
        }

        private void WriteAllInterfaceProperties(IRegistryAccessor intfReg, string intfSectionName, InterfaceDataRecord interfaceRecord, Dictionary<string, string> persistentIdDictionary)
        {
            WriteAllProperties(intfReg, interfaceRecord);

            string persistentId = interfaceRecord.PersistentId.ToUpperInvariant();
            if (!persistentIdDictionary.ContainsKey(persistentId))
            {
                persistentIdDictionary.Add(persistentId, intfSectionName);
            }
        }

        /// <summary>
        /// Read VISA device information from the registry plus interface information so no lookups are necessary
        /// </summary>
        /// <param name="intfSectionReg">interface section of the registry</param>
        /// <param name="configData">configuration that receives the devices</param>
        /// <param name="intfDataRecord">the interface record the devices belong to</param>
        private void ReadVisaDevicesAndConvertToCanonicalForm(IRegistryAccessor intfSectionReg, ConfigureData configData, InterfaceDataRecord intfDataRecord)
        {
            // Bunch o proxies so we don't end up with duplicates if we want to read the probable instrument location more than once per interface
            Dictionary<string, DeviceDataRecord> instrDictionary = new Dictionary<string, DeviceDataRecord>(StringComparer.OrdinalIgnoreCase);

            // Keep track of what intf section we were given so we can properly sign the device records
            string intfSectionName = intfDataRecord.GetProperty("IntfSection");

            string[] intfSectionNames = intfSectionReg.GetSubKeyNames();
            if (intfSectionNames.Length == 0)
            {
                return; // Empty IntfX section - bail in and return interfaces with no devices
            }

            using (var visaDevParent = intfSectionReg.OpenSubkey("VISADev"))
            {
                string[] localGpibDeviceNames = new string[0];
                if (visaDevParent != null)
                {
                    localGpibDeviceNames = visaDevParent.GetSubKeyNames();
                }
                this.AddDeviceDataRecord(configData, intfDataRecord, intfSectionName, visaDevParent, localGpibDeviceNames, instrDictionary);
            }

            // Loop through the IntfX section finding intrument identifying information and set them up as Single Device Interfaces (consider Parent/child within this loop)
            this.AddDeviceDataRecord(configData, intfDataRecord, intfSectionName, intfSectionReg, intfSectionNames, instrDictionary);
        }

        private void AddDeviceDataRecord(ConfigureData config, InterfaceDataRecord intfDataRecord, string intfSectionName, IRegistryAccessor ioRegSection, string[] subkeyNames, Dictionary<string, DeviceDataRecord> instrDictionary)
        {
            foreach (string subkeyName in subkeyNames)
            {
                if (subkeyName.ToLower() == "visadev" || subkeyName.ToLower() == "usb488devices")
                {
                    continue;
                }
                try
                {
                    DeviceDataRecord deviceDataRecord = this.ReadVisaDevice(ioRegSection, subkeyName, intfDataRecord);
                    if (deviceDataRecord == null)
                    {
                        mLogger.LogInformation(string.Format("No instrument information was read for Registry Section {0} Device {1}", intfDataRecord.GetProperty("IntfSection"), subkeyName));
                        continue;
                    }

                    string instrKey = deviceDataRecord.Key;
                    if (!instrDictionary.ContainsKey(deviceDataRecord.Key))
                    {
                        deviceDataRecord.AddProperty("ParentHashKey", intfDataRecord.PersistentId);
                        deviceDataRecord.AddProperty("IntfSection", intfSectionName);
                        instrDictionary.Add(deviceDataRecord.Key, deviceDataRecord);
                        config.AddDevice(deviceDataRecord.Key, deviceDataRecord);

                        this.DoAsrlSpecialHandling(intfDataRecord, deviceDataRecord);
                    }
                    else
                    {
                        mLogger.LogInformation(string.Format("'{0}' duplicate removed", deviceDataRecord.Key), "ConfigDataManagerRegistry.ReadVisaDevices");
                    }
                }
                catch (System.Exception ex)
                {
                    mLogger.LogInformation(string.Format("Error reading Registry Section {0} Device {1}\nError {2}", intfDataRecord.GetProperty("IntfSection"), subkeyName, ex.Message));
                }
            }
        }

        /// <summary>
        /// Key off of ASRL and VISAIntfRsrc to add the properties AutoIdentify and StaticallyDefined
        /// which helps determine how to write out the eth devices
        /// </summary>
        /// <param name="intfDataRecord"></param>
        /// <param name="devDataRecord"></param>
        private void DoAsrlSpecialHandling(InterfaceDataRecord intfDataRecord, DeviceDataRecord devDataRecord)
        {
            if (intfDataRecord.GetString("VisaIntfType") == "ASRL" && !devDataRecord.GetString("VisaAddress").ToUpper().Contains("VISAINTFRSRC"))
            {
                var autoIdFlag = devDataRecord.GetBool("AutoIdentify");
                var staticFlag = devDataRecord.GetBool("StaticallyDefined");

                intfDataRecord.AddProperty("DeviceAutoIdentify", autoIdFlag.ToString());
                intfDataRecord.AddProperty("DeviceStaticallyDefined", staticFlag.ToString());
            }
        }

        private DeviceDataRecord ReadVisaDevice(IRegistryAccessor devParent, string subkeyName, InterfaceDataRecord intfc)
        {
            string visaName = intfc.GetString("VisaName");
            string visaIntfType = intfc.GetString("VisaIntfType");
            if (visaName == string.Empty || visaIntfType == string.Empty)
            {
                return null; // No point in any of this unless the IO started with a good VISA name (which I don't think is possible)
            }

            DeviceDataRecord instrDataRecord;
            int count;
            string visaTypeKey;
            string visaAddress;
            System.Guid guid = System.Guid.NewGuid();

            //  create the device record with a newly generated guid as its Key
            instrDataRecord = new DeviceDataRecord(guid.ToString());

            // Add the IntfSectionName as a property to the device to be able to get to it when all you know is the device record
            instrDataRecord.AddProperty("IntfSection", intfc.GetProperty("IntfSection"));

            // Add the interface's persistentid as the new device's parenthashkey property so we can lookup the parent interface later
            instrDataRecord.AddProperty("ParentHashKey", intfc.PersistentId);

            // Establish the determining values 'by hand' (even though we know the number of immediate child keys)
            // There is no way to exit a foreach based on the number of subkeys, so that instead of #children, we 
            // have to tell each outcome what to do about the registry and the VISA information
            count = 0;
            visaTypeKey = string.Empty;
            visaAddress = string.Empty;

            if (!subkeyName.StartsWith(visaIntfType))
            {
                // VXI11 Devices by arrangement from VISA.NET Group
                count = 0;
                visaTypeKey = subkeyName;
                visaAddress = string.Format("{0}::{1}", visaName, subkeyName);
            }
            else
            {
                using (IRegistryAccessor keyCount = devParent.OpenSubkey(subkeyName))
                {
                    string[] childKeys = keyCount.GetSubKeyNames();
                    count = childKeys.Length;
                    switch (count)
                    {
                        case 0:
                            // GPIB generic devices EventID, EventID Multi, Agilent ColorIQ devices and most CMC XBlock devices - have not been definitively discovered
                            count = 0;
                            visaTypeKey = subkeyName;
                            visaAddress = subkeyName;
                            break;
                        case 1:
                            // USBTMC devices, Agilent Logan instruments, most CMC XBlock devices - have not been definitively discovered
                            count = 1;
                            visaTypeKey = childKeys[0];
                            visaAddress = childKeys[0];
                            break;
                        default:
                            return null;
                    }
                }
            }

            // There are currently three versions of Device Nodes
            //		In the case of VXI, the IID is UNKWOWN, or VXI, and the address has pxiConfigDriver::<alias>, or a VXI Logical Address
            //		In the case of USB488 and GPIB - one 'extra' level of register values appears and has to be traversed, hence the "using and key" logic above
            //		In all other cases - there is a registry only a name that is equal to the actual address itself
            using (IRegistryAccessor visaType = devParent.OpenSubkey(subkeyName))
            {
                IRegistryAccessor child = visaType;
                if (count == 1)
                {
                    // get 'the' child key name
                    child = visaType.OpenSubkey(visaTypeKey);
                }

                // Fix up pieces that were wrong in the registry that made it look like aliases (VisaName/Name is one of these) 
                instrDataRecord.AddProperty("VisaAddress", visaAddress);

                // Add Interface and DriverType from Intf section to each device
                if (!string.IsNullOrEmpty(intfc.AgentName))
                {
                    instrDataRecord.AddProperty("AgentName", intfc.AgentName);
                }
                string iface = intfc.GetProperty("Interface");
                if (!string.IsNullOrEmpty(iface))
                {
                    instrDataRecord.AddProperty("Interface", iface);
                }

                this.ReadAllProperties(child, instrDataRecord);

                // In older sicl based system with USB GPIB in a device section, sometimes this property was null so use the main interface section value which has to exist
                if (!instrDataRecord.Properties.ContainsKey("VisaInterfaceId"))
                {
                    instrDataRecord.AddProperty("VisaInterfaceId", intfc.GetString("VisaName"));
                }

                // Add a PersistentId by not overwriting the one in the record created above if found
                string persistentId = instrDataRecord.GetProperty("PersistentId", string.Empty);
                if (persistentId != string.Empty)
                {
                    instrDataRecord.AddProperty("PersistentId", persistentId);
                }

                if (count == 1)
                {
                    child.Dispose();
                }
            }
            return instrDataRecord;
        }

        /// <summary>
        /// Get the Agent ID from the map
        /// </summary>
        /// <param name="tulipDriverName">the value of the interface value in the iolibs registry section is the driver name that needs to be translated into the new "agent" name to set to the record</param>
        /// <returns>the translated agent name or null if there is no translation</returns>
        private static string GetAgentId(string tulipDriverName)
        {
            string agentId = null;
            if (_agentDictionary.Count == 0)
            {
                _agentDictionary.Add("io232i", "IoAgentAsrl");
                _agentDictionary.Add("ldebug", "IoAgentDebug");
                _agentDictionary.Add("nigpib", "IoAgentGpibNi488");
                _agentDictionary.Add("io350i", "IoAgentGpibPci");
                _agentDictionary.Add("ioRemoteGpib", "IoAgentGpibRemote");
                _agentDictionary.Add("io357i", "IoAgentGpibUsb");
                _agentDictionary.Add("iopxi", "IoAgentPxi");
                _agentDictionary.Add("RemoteIOServer", "IoAgentRemoteIoServer");
                _agentDictionary.Add("iotlan", "IoAgentTcpip");
                _agentDictionary.Add("ioUsb488", "IoAgentUsb");
                _agentDictionary.Add("AgilentLan488Server", "IoAgentVxi11Server");
                _agentDictionary.Add("io491i", "IoAgentVxiFirewire");
                _agentDictionary.Add("ag232i", "IoAgentAsrl");
                _agentDictionary.Add("ag350i", "IoAgentGpibPci");
                _agentDictionary.Add("agtRemoteGpib", "IoAgentGpibRemote");
                _agentDictionary.Add("ag357i", "IoAgentGpibUsb");
                _agentDictionary.Add("agpxi", "IoAgentPxi");
                _agentDictionary.Add("agtRemoteIOServer", "IoAgentRemoteIoServer");
                _agentDictionary.Add("agtlan", "IoAgentTcpip");
                _agentDictionary.Add("agUsb488", "IoAgentUsb");
                _agentDictionary.Add("ag491i", "IoAgentVxiFirewire");
            }
            if (_agentDictionary.ContainsKey(tulipDriverName))
            {
                agentId = _agentDictionary[tulipDriverName];
            }
            return agentId;
        }
        #endregion


        #region Constants

        /// <summary>
        /// The VISA alias subkey of the registry
        /// </summary>
        const string VisaAliasRegistryKey = "VISADevices";

        /// <summary>
        /// The SICL alias subkey of the registry
        /// </summary>
        const string SiclAliasRegistryKey = "Devices";
        #endregion

        #region Member variables
        /// <summary>
        /// lock accesses to the registry
        /// </summary>
        private static System.Object _registryAccessLock = new System.Object();

        /// <summary>
        /// Maps the tulip conformant driver name to the Agent ID
        /// </summary>
        private static Dictionary<string, string> _agentDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        #endregion
    }
}
