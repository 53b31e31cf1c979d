/*
 * Reads and writes instrument connection configuration through an IPersistedDataAccess service:
 * interface, device and alias records, plus name/value mappings from config map keys to config
 * agents. The service is fetched from the service provider on each call. Reads go through
 * GetConfigData, which sorts every stored element into interfaces, devices or aliases by
 * substrings of its Type, then adds the agent mappings. Each write (add, update, delete) takes the
 * database's WriteSyncObject lock and runs in one transaction that is rolled back on any
 * exception. Exceptions are passed to Handle with the logger and are not rethrown. The database
 * path, read from IConfiguration at construction, is only used to tell whether the store file
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// SQLite implementation of IConfigureDataStore
    /// </summary>
    public class ConfigDataManagerSqlite : IConfigureDataStore
    {
        /// <summary>
        /// Full path of the database file. It stays empty when no IConfiguration is registered, and
        /// DatabaseExists then reports false.
        /// </summary>
        String _databasePath = String.Empty;

        /// <summary>
        /// Service container.
        /// </summary>
        IServiceProvider mServices;

        /// <summary>
        /// Settings used to locate instrument configuration data.
        /// </summary>
        IConfiguration _settings;

        /// <summary>
        /// Logger
        /// </summary>
        ILogger mLogger;

        /// <summary>
        /// Creates new ConfigDataManagerSqlite
        /// </summary>
        /// <param name="container">factory for service injection - should be IServiceProvider</param>
        public ConfigDataManagerSqlite(IServiceProvider container)
        {
            mServices = container;

            // Any failure while resolving services is swallowed, so construction still succeeds.
            // Fields not reached stay null or empty; for example, if DataStorePath throws, mLogger
            // is never set.
            try
            {
                // get information for locating the database
                _settings = container.GetService<IConfiguration>();
                if (_settings != null)
                {
                    // DataStorePath reads the DataStore.DataFilePath setting (default
                    // "IOLibraries.db") and resolves it with GetConfigurationDataFolderPath.
                    _databasePath = _settings.DataStorePath();
                }

                mLogger = container.GetService<ILogger>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get the persisted data storage path
        /// </summary>
        public String DatabasePath
        {
            get { return _databasePath; }
            set { _databasePath = value; }
        }

        /// <summary>
        /// Does the data store already exist.
        /// </summary>
        public Boolean DatabaseExists
        {
            get
            {
                Boolean result = false;
                if (_databasePath != String.Empty)
                {
                    FileInfo file = new FileInfo(_databasePath);
                    // A file that exists but is zero bytes long counts as no store, so an empty
                    // file is not mistaken for a database.
                    result = file.Exists && (file.Length > 0);
                }
                return result;
            }
        }

        /// <summary>
        /// Get instrument connection configuration data
        /// </summary>
        /// <returns>Interface, device and alias records with the config agent mappings</returns>
        public ConfigureData GetConfigData()
        {
            // This instance is returned in every case, so callers get an empty ConfigureData
            // rather than null when no data access service is registered or the read fails.
            ConfigureData configData = new ConfigureData();
            try
            {
                IPersistedDataAccess database = mServices.GetService<IPersistedDataAccess>();
                if (database != null)
                {
                    // Elements are loaded before agent mappings, and both fill the same
                    // configData.
                    GetConfigData(configData, database);
                    GetConfigAgentMappings(configData, database);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. Whatever was added to configData
                // before the failure is still returned, so the result can be partial.
                ex.Handle(mLogger);
            }
            return configData;
		}

        /// <summary>
        /// Deletes the configuration data -- could be device, interface or alias
        /// </summary>
        /// <param name="persistentId">The PersistentKey needs to uniquely identify the config element</param>
        public void DeleteConfigElement(String persistentId)
        {
            // Only the key is set; the delete identifies the stored element by persistentId alone.
            var element = new DataAccessElement(persistentId);
            IPersistedDataAccess database = null;
            try
            {
                database = mServices.GetService<IPersistedDataAccess>();
                // Writers that share this database object serialise on WriteSyncObject, so one
                // caller's begin/commit pair cannot interleave with another's.
                lock (database.WriteSyncObject)
                {
                    database.BeginTransaction();
                    database.DeleteConfigElement(element);
                    database.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);

                // Rollback is attempted only if the service was obtained; a failure inside
                // GetService leaves database null.
                if (database != null)
                {
                    database.RollbackTransaction();
                }
            }
        }

        /// <summary>
        /// Add the elements to the configure data store.
        /// </summary>
        /// <param name="elements"></param>
        public void AddConfigData(ConfigureData elements)
        {
            // Add and update share one path because each element is written with a save-or-update
            // call.
            AddOrUpdateConfigData(elements);
        }

        /// <summary>
        /// Update the elements to the configure data store.
        /// </summary>
        /// <param name="elements"></param>
        public void UpdateConfigData(ConfigureData elements)
        {
            AddOrUpdateConfigData(elements);
        }

        /// <summary>
        /// Remove instruments that are no longer present in the discovery process.
        /// </summary>
        public void RemoveTemporaryDevices()
        {
            // The whole store is read once. Each non-static device is then deleted in its own
            // locked transaction, so a failure on one device does not undo the deletes before it.
            IEnumerable<DeviceDataRecord> devices = GetConfigData().AllDevices();
            foreach (DeviceDataRecord device in devices)
            {
                String persistentId = device.GetProperty("PersistentId");
                Boolean staticallyDefined =  device.GetBool("StaticallyDefined");
                // Only devices whose StaticallyDefined property reads as false are deleted;
                // devices reporting true are kept.
                if (!staticallyDefined)
                {
                    DeleteConfigElement(persistentId);
                }
            }
        }

        /// <summary>
        /// Add or update configure elements.
        /// </summary>
        /// <param name="elements"></param>
        void AddOrUpdateConfigData(ConfigureData elements)
        {
            // Interfaces and devices go into one list. Aliases get a separate list because they
            // are saved with the alias flag set to true.
            List<DataAccessElement> elementList = new List<DataAccessElement>();
            IEnumerable<InterfaceDataRecord> interfaces = elements.AllInterfaces();
            ConfigDataRecordToDataAccessElement(elementList, interfaces);

            IEnumerable<DeviceDataRecord> devices = elements.AllDevices();
            ConfigDataRecordToDataAccessElement(elementList, devices);

            IEnumerable<AliasDataRecord> aliases = elements.AllAliases();
            List<DataAccessElement> aliasList = new List<DataAccessElement>();
            ConfigDataRecordToDataAccessElement(aliasList, aliases);

            List<NameValueElement> configAgentList = new List<NameValueElement>();
            // Each config map key becomes a name/value pair of the key and its agent, for
            // SaveOrUpdateConfigAgentMap.
            foreach (var key in elements.AllConfigMapKeys())
            {
                var agent = new NameValueElement(key, elements.GetConfigAgent(key));
                configAgentList.Add(agent);
            }

            // All conversion is done before the lock is taken, so the lock is held only for the
            // database calls.
            IPersistedDataAccess database = null;
            try
            {
                database = mServices.GetService<IPersistedDataAccess>();
                lock (database.WriteSyncObject)
                {
                    // Inside one transaction the order is interfaces and devices, then aliases,
                    // then agent mappings. An exception in any step rolls back every write made so
                    // far.
                    database.BeginTransaction();
                    foreach (DataAccessElement element in elementList)
                    {
                        database.SaveOrUpdateConfigElement(element, false);
                    }

                    foreach (var element in aliasList)
                    {
                        database.SaveOrUpdateConfigElement(element, true);
                    }

                    foreach (var element in configAgentList)
                    {
                        database.SaveOrUpdateConfigAgentMap(element);
                    }

                    database.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);

                if (database != null)
                {
                    database.RollbackTransaction();
                }
            }
        }

        /// <summary>
        /// Create a sherlock friendly name from element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        static String GetVisaNameFromDataAccessElement(DataAccessElement element)
        {
            // Chooses the name by priority: VisaAddress if present, else VisaName, else the
            // element's Key. An element with only VisaName yields that value.
            Dictionary<String, String> properties = element.Properties;
            String name = String.Empty;
            if (properties.ContainsKey("VisaAddress"))
            {
                name = properties["VisaAddress"];
            }
            else if (properties.ContainsKey("VisaName"))
            {
                name = properties["VisaName"];
            }
            else
            {
                name = element.Key;
            }
            return name;
        }

        /// <summary>
        /// Get list of persisted data store Ids
        /// </summary>
        /// <returns></returns>
        List<String> GetPersistentIdsInDatabase()
        {
            // Ids are collected in the order interfaces, devices, aliases, read from a fresh
            // GetConfigData call. An id that appears in two categories is listed twice.
            ConfigureData configData = GetConfigData();
            List<String> result = new List<String>();
            foreach (String id in configData.AllInterfaceIds())
            {
                result.Add(id);
            }
            foreach (String id in configData.AllDeviceIds())
            {
                result.Add(id);
            }
            foreach (String id in configData.AllAliasIds())
            {
                result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Save in memory copy of the persisted data to the ConfigData structure
        /// </summary>
        /// <param name="configData">Output configuration data</param>
        static void GetConfigData(ConfigureData configData, IPersistedDataAccess database)
        {
               foreach (DataAccessElement element in database.GetConfigElements())
               {
                   // Matching is by case-insensitive substring, tested in order. Any Type
                   // containing "interface" becomes an interface, even if it also contains
                   // "device". "VisaIntf" lowercases to "visaintf", which does not contain
                   // "interface", so it becomes a device. Every other Type falls through to
                   // AddAliases.
                   if (element.Type.ToLower().Contains("interface"))
                   {
                       AddInterface(configData, element);
                   }
                   else if (element.Type.ToLower().Contains("device") || element.Type.ToLower().Contains("instrument") || element.Type.ToLower().Contains("visaintf"))
                   {
                       AddDevice(configData, element);
                   }
                   else
                   {
                       AddAliases(configData, element);
                   }
               }
        }

        static void GetConfigAgentMappings(ConfigureData configData, IPersistedDataAccess database)
        {
            foreach (var element in database.GetConfigAgentMap())
            { 
                // Each stored mapping is added as name to value; no filtering is done here.
                configData.AddConfigAgentMapping(element.Name, element.Value);
            }
        }

        static void AddInterface(ConfigureData configData, DataAccessElement value)
        {
            InterfaceDataRecord record = DataAccessElementToInterfaceDataRecord(value);

            // Interfaces are keyed by the record's PersistentId, while AddDevice keys devices by
            // Key.
            configData.AddInterface(record.PersistentId, record);
        }

        static void AddDevice(ConfigureData configData, DataAccessElement value)
        {
            DeviceDataRecord record = DataAccessElementToDeviceDataRecord(value);

            configData.AddDevice(record.Key, record);
        }

        static void AddAliases(ConfigureData configData, DataAccessElement value)
        {
            // Only AliasName, AliasSiclId and AliasVisaId are read; any other properties on the
            // element are ignored.
            Dictionary<String, String>.KeyCollection keys = value.Properties.Keys;
            String name = String.Empty;
            String siclId = String.Empty;
            String visaId = String.Empty;

            foreach (String key in keys)
            {
                switch (key)
                {
                    case "AliasName":
                        name = value.Properties[key];
                        break;
                    case "AliasSiclId":
                        siclId = value.Properties[key];
                        break;
                    case "AliasVisaId":
                        visaId = value.Properties[key];
                        break;
                }
            }
            // An element without a non-empty AliasName is dropped and never reaches configData.
            if (name != String.Empty)
            {
                AliasDataRecord record = new AliasDataRecord(name, visaId);
                if (record != null)
                {
                    record.SiclId = siclId;
                    // The alias is stored under its name upper-cased with invariant culture;
                    // "myScope" becomes "MYSCOPE".
                    String persistentId = name.ToUpperInvariant();
                    configData.AddAlias(persistentId, record);
                }
            }
        }

        static void ConfigDataRecordToDataAccessElement(List<DataAccessElement> dataAccessElements, IEnumerable<ConfigDataRecord> dataRecords)
        {
            foreach (ConfigDataRecord record in dataRecords)
            {
                DataAccessElement element;
                String key;

                // Alias records take their key from the AliasName property, with record.Key passed
                // as the fallback. Every other record uses record.Key.
                if (record.Type == "Alias")
                {
                    key = record.GetProperty("AliasName", record.Key);
                }
                else
                {
                    key = record.Key;
                }

                int addressFormat = 1;
                // A record is converted only when AddressFormat is missing, not an integer, or
                // exactly 1. "" and "1" are kept; "2" is skipped and never saved, because of the
                // short-circuit on a failed parse.
                if (!int.TryParse(record.GetProperty("AddressFormat", String.Empty), out addressFormat) || (addressFormat == 1))
                {
                    element = new DataAccessElement(key);
                    element.Type = record.Type;
                    foreach (KeyValuePair<String, String> pair in record.Properties)
                    {
                        // The element starts empty, so each record property is copied across
                        // as-is.
                        element.Properties.Add(pair.Key, pair.Value);
                    }
                    dataAccessElements.Add(element);
                }
            }
        }

        static InterfaceDataRecord DataAccessElementToInterfaceDataRecord(DataAccessElement value)
        {
            // Type is copied with the properties, so the Type-based sorting in GetConfigData
            // places the record the same way on the next load.
            InterfaceDataRecord record = new InterfaceDataRecord(value.Key.ToString());
            record.Type = value.Type;

            foreach (String key in value.Properties.Keys)
            {
                record.AddProperty(key, value.Properties[key]);
            }

            return record;
        }

        static DeviceDataRecord DataAccessElementToDeviceDataRecord(DataAccessElement value)
        {
            // Same conversion as for interfaces; GetConfigData sends an element here when its Type
            // contains "device", "instrument" or "visaintf".
            DeviceDataRecord record = new DeviceDataRecord(value.Key.ToString());
            record.Type = value.Type;

            foreach (String key in value.Properties.Keys)
            {
                record.AddProperty(key, value.Properties[key]);
            }

            return record;
        }
	}
}
