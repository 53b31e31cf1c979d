/*
 * Routes configuration and non-configuration persisted data to either registry-backed or
 * SQLite-backed stores, with the backend fixed by a constructor flag. The stores are resolved
 * lazily from a service container that is built on the first property access and then cached in
 * fields. All of the interface methods forward to those cached stores.
 * ImportLegacyRegistryToDatabase copies registry data into the database once, guarded by a flag
 * kept in the non-config data, and then rewrites install-directory and version entries on every
 * call.
 */
using System;
using System.Collections.Generic;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// Implements both store interfaces by delegation, so one instance can be handed to code that
    /// expects either interface.
    /// </summary>
    public class PersistedDataManager : IConfigureDataStore, INonconfigDataStore
    {
        /// <summary>
        /// Left null until InitializeContainer runs; ImportLegacyRegistryToDatabase passes it to
        /// the registry config manager, so the container must already be built at that point.
        /// </summary>
        private IServiceProvider mServiceProvider;
        /// <summary>
        /// A null value means the container has not been built yet; InitializeContainer uses this
        /// as its only guard.
        /// </summary>
        private IServiceCollection mServices;

        /// <summary>
        /// Caches the resolved store, so the transient registration yields a single instance per
        /// manager; if resolution returns null, it is retried on the next access.
        /// </summary>
        private IConfigureDataStore _configDataManager;
        private INonconfigDataStore _nonconfigDataManager;
        /// <summary>
        /// Read at every property access, but it only affects the registrations made on the first
        /// one.
        /// </summary>
        private bool _useRegistry;

        /// <summary>
        /// With the default of false, the SQLite stores are registered.
        /// </summary>
        public PersistedDataManager(bool useRegistry = false)
        {
            _useRegistry = useRegistry;
        }

        public IConfigureDataStore ConfigDataManager
        {
            get
            {
                // Safe to call on every access, because InitializeContainer returns at once after
                // the first build.
                InitializeContainer(_useRegistry);
                if (_configDataManager == null)
                {
                    // Resolution happens here, after the container is built, so the registration
                    // chosen by _useRegistry decides the concrete store type.
                    _configDataManager = mServiceProvider.GetService<IConfigureDataStore>();
                }

                return _configDataManager;
            }
        }

        public INonconfigDataStore NonconfigDataManager
        {
            get
            {
                // Same lazy pattern as ConfigDataManager; either property may be the one that
                // builds the container.
                InitializeContainer(_useRegistry);
                if (_nonconfigDataManager == null)
                {
                    _nonconfigDataManager = mServiceProvider.GetService<INonconfigDataStore>();
                }

                return _nonconfigDataManager;
            }
        }

        /// <summary>
        /// Returns true if the container is using the legacy registry as its data store
        /// </summary>
        public bool UsingRegistry
        {
            get
            {
                return _useRegistry;
            }
        }
        
        /// <summary>
        /// Each forwarding method goes through the property, so the first call of any of them
        /// builds the container.
        /// </summary>
        public ConfigureData GetConfigData()
        {
            return ConfigDataManager.GetConfigData();
        }

        public void DeleteConfigElement(string persistentId)
        {
            ConfigDataManager.DeleteConfigElement(persistentId);
        }

        public void AddConfigData(ConfigureData elements)
        {
            ConfigDataManager.AddConfigData(elements);
        }

        public void UpdateConfigData(ConfigureData elements)
        {
            ConfigDataManager.UpdateConfigData(elements);
        }

        public void RemoveTemporaryDevices()
        {
            ConfigDataManager.RemoveTemporaryDevices();
        }

        public NonconfigData GetNonconfigData()
        {
            return NonconfigDataManager.GetNonconfigData();
        }

        public void SaveNonconfigData(NonconfigData elements)
        {
            NonconfigDataManager.SaveNonconfigData(elements);
        }

        /// <summary>
        /// Returns true in registry mode without touching any data, and false if either database
        /// store cannot be resolved; otherwise it imports (first run only), refreshes install info
        /// and returns true, appending messages to resultString throughout.
        /// </summary>
        public bool ImportLegacyRegistryToDatabase(out string resultString)
        {
            // The start time is taken before any work, so both branches report the total elapsed
            // time.
            DateTime timeStart = DateTime.Now;
            resultString = "ImportLegacyRegistryToDatabase:\nUsing Legacy Keysight Registry for persisted data.\n";
            // In registry mode there is nothing to import, and the install-info update below is
            // skipped as well.
            if (UsingRegistry)
            {
                return true;
            }

            // In database mode, this property access is what builds the container and resolves the
            // SQLite non-config store.
            var databaseNonconfigDataManager = NonconfigDataManager;
            if (databaseNonconfigDataManager == null)
            {
                resultString += "ImportLegacyRegistryToDatabase:\nCould not resolve NonconfigDataManagerSqlite.\n";
                return false;
            }

            // LegacyRegistryDataImported is to avoid import registry to database multiple times accidentally.
            if (!databaseNonconfigDataManager.GetNonconfigData().GetDorbelioInfo("LegacyRegistryDataImported", false))
            {
                // Configure some miscellaneous keys info from hard code.
                ConfigureMiscellaneousKeys(databaseNonconfigDataManager, ref resultString);
                // The miscellaneous keys are already saved by this point, so a failure here leaves
                // them stored while the import flag stays unset, and the next call repeats the
                // whole import.
                var databaseConfigDataManager = ConfigDataManager;
                if (databaseConfigDataManager == null)
                {
                    resultString += "ImportLegacyRegistryToDatabase:\nCould not resolve ConfigDataManagerSqlite.\n";
                    return false;
                }
                databaseConfigDataManager.GetConfigData();
                var registryNonconfigDataManager = new NonconfigDataManagerRegistry();
                if (registryNonconfigDataManager == null)
                {
                    resultString += "ImportLegacyRegistryToDatabase:\nCould not create NonconfigDataManagerRegistry.\n";
                    return false;
                }
                // Receives mServiceProvider, which is non-null here because the property accesses
                // above have built the container.
                var registryConfigDataManager = new ConfigDataManagerRegistry(mServiceProvider);
                if (registryConfigDataManager == null)
                {
                    resultString += "ImportLegacyRegistryToDatabase:\nCould not create ConfigDataManagerRegistry.\n";
                    return false;
                }

                // Both registry data sets are read completely before anything is written to the
                // database.
                var nonconfigDataRegistry = registryNonconfigDataManager.GetNonconfigData();
                var configDataRegistry = registryConfigDataManager.GetConfigData();

                // Move the favoritedevices info from NonconfigData to ConfigData - DE9696 ME P3 - Connection Expert Data Refresh fixes for v18p3 release
                FavoriteDevicesImport(nonconfigDataRegistry, configDataRegistry);

                // Config data is saved after FavoriteDevicesImport, so StaticallyDefined
                // properties added in memory are included in the database rows.
                databaseConfigDataManager.AddConfigData(configDataRegistry);
                databaseNonconfigDataManager.SaveNonconfigData(nonconfigDataRegistry);

                // Update the data into database
                var importFlagData = new NonconfigData();
                // The flag is saved only after both data saves, so if either save throws, the flag
                // stays unset and the import is attempted again on the next call.
                importFlagData.AddDorbelioInfo("LegacyRegistryDataImported", true.ToString());
                // Stored as false in the same save as the import flag.
                importFlagData.AddDorbelioInfo("LegacyDataHandled", false.ToString());
                databaseNonconfigDataManager.SaveNonconfigData(importFlagData);

                // Truncated to whole milliseconds; for example, 12.9 ms is reported as 12.
                int timeElapse = (int)(DateTime.Now - timeStart).TotalMilliseconds;
                resultString += string.Format("ImportLegacyRegistryToDatabase:\nLegacy Registry data was imported into the database.\n({0} milliseconds)", timeElapse);
            }
            else
            {
                int timeElapse = (int)(DateTime.Now - timeStart).TotalMilliseconds;
                resultString += string.Format("ImportLegacyRegistryToDatabase:\nLegacy Registry data is already in the database.\nIt was previously imported.\n({0} milliseconds)", timeElapse);
            }

            // Update data directory and version info for each loading.
            UpdateBaseDirAndVersionInfoToDatabase(databaseNonconfigDataManager, ref resultString);
            // Reached from both the import and the already-imported branches once the install info
            // has been refreshed.
            return true;
        }

        /// <summary>
        /// Favorites are stored in a different registry tree hence when you migrate from one release to another
        /// such as 17.3 -> 18.1, you need to explicitly move the favorites. Note: Favorites are now persisted in the
        /// database and since they are very tightly coupled with each device spawned, CE has decided to store favorites info in
        /// ConfigData so that it is created along with the device - DE9696 ME P3 - Connection Expert Data Refresh fixes for v18p3 release
        /// </summary>
        /// <param name="regNonconfigData"></param>
        /// <param name="regConfigData"></param>
        private static void FavoriteDevicesImport(NonconfigData regNonconfigData, ConfigureData regConfigData)
        {
            // Modifies the device records of regConfigData in place, and adds nothing to
            // regNonconfigData.
            foreach (var deviceData in regConfigData.AllDevices())
            {
                // Combined with the protocol name below to form the key under which the favourite
                // state is stored in non-config data.
                string instrumentKey = deviceData.GetString("InstrumentKey");
                string protocolName = deviceData.GetString("TcpipProtocol");

                // Check if there is existing any Protocol in the deviceData, only then check for the favorite.
                // this is for LAN devices where the PhysicalAddress could be empty and yet the favorites are not empty as
                // address was manually entered by customer.
                if (!string.IsNullOrEmpty(protocolName))
                {
                    // The favourite is looked up per instrument and protocol pair, so the same
                    // instrument under another protocol can have a different state.
                    var instrumentProtocolKey = instrumentKey.Combine(protocolName);
                    // if the favorite has been set as locked, then add the "StaticallyDefined" = true property to the configData.
                    if (regNonconfigData.GetInstrumentFavorite(instrumentProtocolKey) == FavoriteValue.Locked)
                    {
                        // since the deviceDataRecord is a reference type, we can directly add the property to the configData.
                        deviceData.AddProperty(Device.Property.StaticallyDefined, bool.TrueString);
                    }
                }
            }
        }

        #region Private methods
        /// <summary>
        /// Builds the container at most once; a later call with a different useRegistry value
        /// changes nothing.
        /// </summary>
        private void InitializeContainer(bool useRegistry)
        {
            if (mServices == null)
            {
                mServices = new ServiceCollection();
                mServiceProvider = mServices.BuildServiceProvider();

                // The collection and the provider are registered as instances of themselves, so a
                // type that depends on either one can be resolved.
                mServices.TryRegisterInstance<IServiceCollection>(mServices);
                mServices.TryRegisterInstance<IServiceProvider>(mServiceProvider);
             
                mServices.AddLogging();

                if (useRegistry)
                {
                    // Transient registrations; the property getters cache the first resolved
                    // instance of each.
                    mServices.TryRegisterTypeTransient<IConfigureDataStore, ConfigDataManagerRegistry>();
                    mServices.TryRegisterTypeTransient<INonconfigDataStore, NonconfigDataManagerRegistry>();
                }
                else
                {
                    // In database mode, the SQLite stores also need the IConfiguration and
                    // IPersistedDataAccess registrations added below.
                    mServices.TryRegisterTypeTransient<IConfigureDataStore, ConfigDataManagerSqlite>();
                    mServices.TryRegisterTypeTransient<INonconfigDataStore, NonconfigDataManagerSqlite>();

                    // We create a dummy IConfiguration serive for now, since we don't need to access appsettings.json at this moment.
                    var configuration = new ConfigurationBuilder()
                        .Build();
                    // An empty configuration with no sources is registered, so nothing is read
                    // from settings files.
                    mServices.TryRegisterInstance<IConfiguration>(configuration);
                    // Switch to serialized mode from default NO-Lock mode
                    SQLitePersistedDataAccess.SetSQLiteSerializedMode();
                    // The serialized mode is switched on before this data-access type is
                    // registered and resolved.
                    mServices.TryRegisterType<IPersistedDataAccess, SQLitePersistedDataAccess>();
                    var persistedDataAccess = mServiceProvider.GetService<IPersistedDataAccess>();
                }
            }
        }    

        /// <summary>
        /// Collects install values into a dictionary, then saves only the usable entries in one
        /// SaveNonconfigData call, appending a message for each unusable one.
        /// </summary>
        private void UpdateBaseDirAndVersionInfoToDatabase(INonconfigDataStore databaseNonconfigDataManager, ref string resultString)
        {
            resultString += "UpdateBaseDirAndVersionInfoToDatabase:\nStart to update BaseDir, DataDir and Version info to database.\n";
            var communicationTracesData = new NonconfigData();
            var installInfoDictionary = new Dictionary<string, string>();
            string baseDir = RegistryAccessor.DorbelioInstallDir;
            if (string.IsNullOrEmpty(baseDir))
            {
                baseDir = RegistryAccessor.DorbelioInstallDir;
            }
            installInfoDictionary.Add("BaseDir", baseDir);

            // On a 32-bit OS the BaseDir32 key is never added, so no failure message is written
            // for it.
            if (Environment.Is64BitOperatingSystem)
            {
                string baseDir32 = RegistryAccessor.DorbelioInstallDir32;
                if (string.IsNullOrEmpty(baseDir32))
                {
                    baseDir32 = RegistryAccessor.DorbelioInstallDir32;
                }
                installInfoDictionary.Add("BaseDir32", baseDir32);
            }

            // The 64-bit registry view is tried first, and the 32-bit view is read only when that
            // gives an empty string or the key is not valid.
            string dataDir = string.Empty;
            using (var localmachineOpenViewerKeyAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.LocalMachineView64OpenViewers))
            {
                if (localmachineOpenViewerKeyAccessor.IsValid)
                {
                    dataDir = localmachineOpenViewerKeyAccessor.GetValue("DataDir", string.Empty);
                }
            }
            // An empty result from both views is still added, and it is filtered out when the
            // entries are saved.
            if (string.IsNullOrEmpty(dataDir))
            {
                using (var localmachineOpenViewerKeyAccessor = new RegistryAccessor( RegistryAccessor.IoRegistrySelect.LocalMachineView32OpenViewers))
                {
                    if (localmachineOpenViewerKeyAccessor.IsValid)
                    {
                        dataDir = localmachineOpenViewerKeyAccessor.GetValue("DataDir", string.Empty);
                    }
                }
            }
            installInfoDictionary.Add("DataDir", dataDir);

            // Falls back to the current-user key only when the static version string is null or
            // empty.
            string currentVersion = RegistryAccessor.DORBELIOVersionString;
            if (string.IsNullOrEmpty(currentVersion))
            {
                using (var currentUserKeysightOpenViewerKeyAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.CurrentUserKeysightOpenViewers))
                {
                    if (currentUserKeysightOpenViewerKeyAccessor.IsValid)
                    {
                        currentVersion = currentUserKeysightOpenViewerKeyAccessor.GetValue("CurrentVersion", string.Empty);
                    }
                }
            }
            installInfoDictionary.Add("CurrentVersion", currentVersion);

            // Read from the 64-bit view only, with no 32-bit fallback.
            string currentVersionLegacy = string.Empty;
            using (var localmachineOpenViewerKeyAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.LocalMachineView64OpenViewers))
            {
                if (localmachineOpenViewerKeyAccessor.IsValid)
                {
                    currentVersionLegacy = localmachineOpenViewerKeyAccessor.GetValue("CurrentVersion", string.Empty);
                }
            }
            installInfoDictionary.Add("CurrentVersionLegacy", currentVersionLegacy);

            // Zero serves both as the default and as the "not found" marker, which triggers the
            // 32-bit fallback.
            int currentVersionNumber = 0;
            using (var localmachineOpenViewerKeyAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.LocalMachineView64OpenViewers))
            {
                if (localmachineOpenViewerKeyAccessor.IsValid)
                {
                    currentVersionNumber = localmachineOpenViewerKeyAccessor.GetValue("CurrentVersionNumber", 0);
                }
            }
            // For example, a value missing from both views stays 0, becomes "0", and is skipped at
            // save with "Could not get CurrentVersionNumber from registry."
            if (currentVersionNumber == 0)
            {
                using (var localmachineOpenViewerKeyAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.LocalMachineView32OpenViewers))
                {
                    if (localmachineOpenViewerKeyAccessor.IsValid)
                    {
                        currentVersionNumber = localmachineOpenViewerKeyAccessor.GetValue("CurrentVersionNumber", 0);
                    }
                }
            }
            installInfoDictionary.Add("CurrentVersionNumber", currentVersionNumber.ToString());

            foreach(var installInfo in installInfoDictionary)
            {
                // Drops empty values and any value exactly equal to "0", whichever key it belongs
                // to.
                if (!string.IsNullOrEmpty(installInfo.Value) && !installInfo.Value.Equals("0"))
                {
                    communicationTracesData.AddDorbelioInfo(installInfo.Key, installInfo.Value);
                }
                else
                {
                    resultString += string.Format("UpdateBaseDirAndVersionInfoToDatabase:\nCould not get {0} from registry.\n", installInfo.Key);
                }
            }

            // Saved even when every entry was dropped, in which case the NonconfigData holds
            // nothing.
            databaseNonconfigDataManager.SaveNonconfigData(communicationTracesData);
        }

        /// <summary>
        /// Configure some miscellaneous data that is not legacy but need to store into database.
        /// </summary>
        /// <param name="databaseNonconfigDataManager"></param>
        /// <param name="resultString"></param>
        private void ConfigureMiscellaneousKeys(INonconfigDataStore databaseNonconfigDataManager, ref string resultString)
        {
            // Runs only on the first import, before the config store is resolved.
            resultString += "ConfigureMiscellaneousKeys:\nStart to configure miscellaneous keys info to database.\n";
            var communicationTracesData = new NonconfigData();
            var miscellaneousDictionary = new Dictionary<string, string>();

            // Executable file name for Detail UI
            var detailUiName = "ConnectionExpert.exe";
            // The values are constant, so every import stores the same two entries.
            miscellaneousDictionary.Add("ConnectionExpertUiName", detailUiName);

            // CE discovery windows service name
            var serviceName = "KeysightInstrumentDiscoveryService";
            miscellaneousDictionary.Add("DiscoveryServiceName", serviceName);

            foreach (var miscellaneousItem in miscellaneousDictionary)
            {
                communicationTracesData.AddDorbelioInfo(miscellaneousItem.Key, miscellaneousItem.Value);
            }
            // Written in its own save, separate from the registry data saved later in
            // ImportLegacyRegistryToDatabase.
            databaseNonconfigDataManager.SaveNonconfigData(communicationTracesData);
        }

        #endregion
    }
}
