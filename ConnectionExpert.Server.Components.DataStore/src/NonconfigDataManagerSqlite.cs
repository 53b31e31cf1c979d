/*
 * Holds the same non-configuration sections as the registry store (Dorbelio info, VISA info, Tulip
 * parameters and instrument favorites) as name/value pairs through an IPersistedDataAccess
 * resolved from the service provider on each call. Reading fills a fresh NonconfigData section by
 * section. Saving writes every key in all four sections under WriteSyncObject in one transaction,
 * rolled back on any exception. Errors are logged and not rethrown, so a read can return partial
 * or empty data. Saving does not remove stored favorites that the data no longer holds.
 */
using System;
using System.IO;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// SQLite implementation of instrument configureation data store.
    /// </summary>
    public class NonconfigDataManagerSqlite : INonconfigDataStore
    {
        /// <summary>
        /// Storage for the database path.
        /// </summary>
        String _databasePath = String.Empty;

        /// <summary>
        /// Logger for this object.
        /// </summary>
        ILogger mLogger;

        /// <summary>
        /// Access to services provided by the host application. 
        /// </summary>
        readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// The composition container within which this server is
        /// running.
        /// </summary>
        readonly IServiceCollection mServices;

        /// <summary>
        /// Configuration for this component.
        /// </summary>
        IConfiguration _settings;

        /// <summary>
        /// Gets or sets the database file path.
        /// </summary>
        public String DatabasePath
        {
            // Starts as the configured DataStorePath, or empty when no IConfiguration was
            // registered.
            get { return _databasePath; }
            set { _databasePath = value; }
        }

        /// <summary>
        /// Does the database currently exist?
        /// </summary>
        public Boolean DatabaseExists
        {
            get
            {
                Boolean result = false;
                if (_databasePath != String.Empty)
                {
                    FileInfo file = new FileInfo(_databasePath);
                    // A file that exists but has zero length counts as no database.
                    result = file.Exists && (file.Length > 0);
                }
                return result;
            }
        }

        /// <summary>
        /// Creates and initializes a new instance of the <see cref="NonconfigDataManagerSqlite" /> class.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public NonconfigDataManagerSqlite(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            // The three arguments are required, but IConfiguration is optional; without it the
            // path stays empty and DatabaseExists is false.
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
            
            // The service collection is kept only for Initialize to register with.
            mServices = services;
            mServiceProvider = serviceProvider;

            // get information for locating the database
            _settings = serviceProvider.GetService<IConfiguration>();
            if (_settings != null)
            {
                _databasePath = _settings.DataStorePath();
            }

            // The logger is created up front, so error handling in reads and saves always has a
            // logger.
            mLogger = loggerFactory.CreateLogger<NonconfigDataManagerSqlite>();
        }

        /// <summary>
        /// Initializes the data manager
        /// </summary>
        public void Initialize()
        {
            // Registers this class as the INonconfigDataStore implementation in the collection
            // passed to the constructor, through TryRegisterType.
            mServices.TryRegisterType<INonconfigDataStore, NonconfigDataManagerSqlite>();
        }

        /// <summary>
        /// Get configuration data from the data store.
        /// </summary>
        /// <returns></returns>
        public NonconfigData GetNonconfigData()
        {
            // This instance is returned in every case, so callers never get null.
            NonconfigData data = new NonconfigData();

            try
            {
                IPersistedDataAccess database = mServiceProvider.GetService<IPersistedDataAccess>();
                if (database != null)
                {
                    // Sections are read in a fixed order. An exception in one leaves it and all
                    // later sections empty, while earlier ones are kept.
                    GetDorbelioInfo(data, database);
                    GetVisaInfo(data, database);
                    GetTulipParamInfo(data, database);
                    GetInstrumentFavorites(data, database);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            return data;
        }

        /// <summary>
        /// Save configuration data to the data store.
        /// </summary>
        /// <param name="elements"></param>
        public void SaveNonconfigData(NonconfigData elements)
        {
            IPersistedDataAccess database = null;
            try
            {
                database = mServiceProvider.GetService<IPersistedDataAccess>();
                // Writers that share this database object serialise on WriteSyncObject, keeping
                // each begin/commit pair whole.
                lock (database.WriteSyncObject)
                {
                    database.BeginTransaction();
                    foreach (String key in elements.AllDorbelioInfoKeys())
                    {
                        SaveDorbelioInfo(key, elements.GetDorbelioInfo(key, String.Empty), database);
                    }

                    foreach (String key in elements.AllVisaInfoKeys())
                    {
                        SaveVisaInfo(key, elements.GetVisaInfo(key, String.Empty), database);
                    }

                    foreach (String key in elements.AllTulipParamKeys())
                    {
                        SaveTulipParamInfo(key, elements.GetTulipParam(key), database);
                    }

                    foreach (String key in elements.AllInstrumentFavoriteKeys())
                    {
                        // A missing favorite defaults to FavoriteValue.Favorite and is stored as
                        // its name text.
                        SaveInstrumentFavorite(key, elements.GetInstrumentFavorite(key, FavoriteValue.Favorite).ToString(), database);
                    }

                    // The commit happens only after all four sections are written; a failure in
                    // any section undoes all of them.
                    database.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);

                // Rollback is attempted only if the service was obtained before the failure.
                if (database != null)
                {
                    database.RollbackTransaction();
                }
            }
        }

        void GetDorbelioInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            // Each stored pair is copied into the data by name and value.
            foreach (var element in database.GetDorbelioInfo())
            {
                persistentData.AddDorbelioInfo(element.Name, element.Value);
            }
        }

        void SaveDorbelioInfo(String name, String value, IPersistedDataAccess database)
        {
            // Each save wraps the pair in a NameValueElement and calls the store's save-or-update
            // for that section.
            var element = new NameValueElement(name, value);
            database.SaveOrUpdateDorbelioInfo(element);
        }

        void DeleteDorbelioInfo(String name, IPersistedDataAccess database)
        {
            // Deletes send the name with an empty value; only the name identifies the stored row.
            var element = new NameValueElement(name, String.Empty);
            database.DeleteDorbelioInfo(element);
        }

        void GetVisaInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            // Values are copied as stored, with none of the Logging mapping the registry reader
            // applies.
            foreach (var element in database.GetVisaInfo())
            {
                persistentData.AddVisaInfo(element.Name, element.Value);
            }
        }

        void SaveVisaInfo(String name, String value, IPersistedDataAccess database)
        {
            var element = new NameValueElement(name, value);
            database.SaveOrUpdateVisaInfo(element);
        }

        void DeleteVisaInfo(String name, IPersistedDataAccess database)
        {
            var element = new NameValueElement(name, String.Empty);
            database.DeleteVisaInfo(element);
        }

        void GetTulipParamInfo(NonconfigData persistentData, IPersistedDataAccess database)
        {
            // Copies every stored Tulip parameter by name and value.
            foreach (var element in database.GetTulipParamInfo())
            {
                persistentData.AddTulipParam(element.Name, element.Value);
            }
        }

        void SaveTulipParamInfo(String name, String value, IPersistedDataAccess database)
        {
            var element = new NameValueElement(name, value);
            database.SaveOrUpdateTulipParamInfo(element);
        }

        void DeleteTulipParamInfo(String name, IPersistedDataAccess database)
        {
            var element = new NameValueElement(name, String.Empty);
            database.DeleteTulipParamInfo(element);
        }

        void GetInstrumentFavorites(NonconfigData persistentData, IPersistedDataAccess database)
        {
            // Favorites are copied as stored, with no extra name variants added.
            foreach (var element in database.GetInstrumentFavorites())
            {
                persistentData.AddInstrumentFavorite(element.Name, element.Value);
            }
        }

        void SaveInstrumentFavorite(String name, String value, IPersistedDataAccess database)
        {
            var element = new NameValueElement(name, value);
            database.SaveOrUpdateInstrumentFavorite(element);
        }

        void DeleteInstrumentFavorite(String name, IPersistedDataAccess database)
        {
            // As with the other deletes, only the name is used to find the stored favorite.
            var element = new NameValueElement(name, String.Empty);
            database.DeleteInstrumentFavorite(element);
        }
    }
}
