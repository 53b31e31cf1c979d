using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    /// <summary>
    /// This class handles all database transactions for the SQLite database
    /// </summary>
    public class SQLitePersistedDataAccess : IPersistedDataAccess, IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings">The configuration that provides the path to the data store file this instance will be connected to</param>
        /// <param name="loggerFactory">A logger factory that enables a logger to be created.</param>
        public SQLitePersistedDataAccess(IConfiguration settings, ILoggerFactory loggerFactory)
        {
            //Logger                                  
            this.mLogger = loggerFactory.CreateLogger<SQLitePersistedDataAccess>();


            // The SQLite routines support reference counting so this will be much faster than if I Call Open and Close all the time.
            // If the connection is not opened the first time it is used, then Open/Close will be called in each routine that uses it
            //Initialize db connection string
            _dbConnectionString = "Pooling=true;Journal Mode=WAL;Data Source=";

            //Checking the existence of db file
            lock (s_checkFileLock)
            {
                if (!s_dbExistenceChecked)
                {
                    bool dbToCreate = false;

                    if (settings != null)
                    {
                        _filePath = settings.DataStorePath(); // "Storage" configuration setting from Connectivity Solution Manager.exe.config

                        //Check the existence of config file  if yes proceed further if not create a new db file
                        FileInfo _configFile = new FileInfo(_filePath);
                        if (!_configFile.Exists)
                        {
                            dbToCreate = true;
                        }
                        else
                        {
                            if (_configFile.Length == 0)
                            {
                                //Corrupt config file so need to delete first
                                dbToCreate = true;
                                _configFile.Delete();
                            }
                        }


                        if (dbToCreate)
                        {
                            //initialize db connect string with all parameters to avoid the problem of using Shared and unmanaged resources
                            _dbConnectionString += _filePath;

                            //Creating db connection object
                            _connection = new SQLiteConnection(_dbConnectionString);
                            if (_connection == null)
                            {
                                throw new FileNotFoundException(_filePath + " could not be opened");
                            }

                            //Create tables if it doesn't exist
                            Create4ColumnTable(TableName.ConfigData);

                            Create4ColumnTable(TableName.InstrAliasInfo);

                            Create3ColumnTable(TableName.DorbelioInfo);

                            Create3ColumnTable(TableName.VisaInfo);

                            Create3ColumnTable(TableName.TulipParamInfo);

                            Create3ColumnTable(TableName.TulipAliasInfo);

                            Create3ColumnTable(TableName.InstrumentFavorites);

                            //ConfigData index by platform/instr id 
                            CreateNormalIndex4Table(IndexName.ConfigDataIDKey, TableName.ConfigData, new string[] { ColumnName.IdKey });

                            lock (WriteSyncObject)
                            {
                                BeginTransaction();
                                AddDbSchemaVersion();
                                CommitTransaction();
                            }
                        }
                    }

                    s_dbExistenceChecked = true;
                }
            }


            //Creating connection object, if parameter is not null then only connect to db because mainly this function will be called only once for constructor
            if (settings != null)
            {
                //Creating connection object
                if (_connection == null)
                {
                    _filePath = settings.DataStorePath();
                    //initialize db connect string with all parameters to avoid the problem of using Shared and unmanaged resources
                    _dbConnectionString += _filePath;

                    //Creating db connection object
                    _connection = new SQLiteConnection(_dbConnectionString);
                    if (_connection == null)
                    {
                        throw new FileNotFoundException(_filePath + " could not be opened");
                    }
                }
                OpenConnection();
            }
        }

        /// <summary>
        /// Add db schema version
        /// </summary>
        private void AddDbSchemaVersion()
        {
            //Pseudo schema version data set
            var dbSchemaVersion = new NameValueElement("DbSchemaVersion", _dbSchemaVersionValue);

            //Saving name value element into iolsinfo table
            SaveOrUpdateDorbelioInfo(dbSchemaVersion);
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        public void Dispose()
        {
            

            //Make sure the dispose is not called multiple times
            if (_connection != null)
            {
                _leaveConnectionOpen = false;
                CloseConnection();
                _connection.Dispose();
                _connection = null;
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();

            //Releasing unused sqlite connection
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>
        /// BeginTransaction
        /// </summary>
        public void BeginTransaction()
        {
            //Open connection if it is not already opened
            OpenConnection();

            //Creating new transaction from connection object
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// CommitTransaction
        /// </summary>
        public void CommitTransaction()
        {
            //Make sure that transaction object is not null incase if there is some error while closing the connection
            if (_connection != null && _connectionIsOpen && _transaction != null)
            {
                _transaction.Commit();
                _transaction = null;
            }

            CloseConnection();
        }

        /// <summary>
        /// Rollback
        /// </summary>
        public void RollbackTransaction()
        {
            if (_connection != null && _connectionIsOpen && _transaction != null)
            {
                try
                {
                    _transaction.Rollback();
                    _transaction = null;
                    CloseConnection();
                }
                catch (Exception ex)
                {
                    mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                }
            }
        }

        /// <summary>
        /// This method gets all the records from the config data attached to this instance.
        /// </summary>
        /// <returns>List of DataAccessElement</returns>
        public List<DataAccessElement> GetConfigElements()
        {
            var list = new List<DataAccessElement>();
            try
            {
                //First grab data from ConfigData table
                list = GetDataAccessElements(TableName.ConfigData);

                //Second grab data from InstrAliasInfo table
                var newlist = GetDataAccessElements(TableName.InstrAliasInfo);
                if (newlist != null && newlist.Count > 0)
                {
                    list.AddRange(newlist);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
                throw;
            }
            return list;
        }


        /// <summary>
        /// This method saves a config element. 
        /// </summary>
        /// <param name="dataAccessElement">The config element to save</param>
        public void SaveOrUpdateConfigElement(DataAccessElement dataAccessElement, bool isAlias = false)
        {
            try
            {
               
                SaveOrUpdateDataAccessElement(dataAccessElement, isAlias ? 
                                                        TableName.InstrAliasInfo : 
                                                        TableName.ConfigData);
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
                throw;
            }
        }

        /// <summary>
        /// This method deletes a config element from the config data.
        /// </summary>
        /// <param name="dataAccessElement">The config element to delete</param>
        public void DeleteConfigElement(DataAccessElement dataAccessElement)
        {
            try
            {
                //Single instrument (not combo) where instrument ID gets stored into the ID key is considered a config element
                var result = DeleteDataAccessElement(dataAccessElement, TableName.ConfigData);
                if (result <= 0)
                {
                    //Check if it is alias because combo alias is not config element
                    DeleteDataAccessElement(dataAccessElement, TableName.InstrAliasInfo);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
                throw;
            }


        }

        /// <summary>
        /// This method saves a set of non config elements atomically.
        /// </summary>
        /// <param name="elements">The elements to save</param>
        public void SaveNonConfigData(NonconfigData elements)
        {
            List<string> commandList = new List<string>();
            List<SQLiteParameter[]> paramsList = new List<SQLiteParameter[]>();

            foreach (var name in elements.AllDorbelioInfoKeys())
            {
                PopulateList4NonConfigData(paramsList, commandList, TableName.DorbelioInfo, name, elements.GetDorbelioInfo(name, string.Empty));
            }

            foreach (var name in elements.AllVisaInfoKeys())
            {
                PopulateList4NonConfigData(paramsList, commandList, TableName.VisaInfo, name, elements.GetVisaInfo(name, string.Empty));
            }

            foreach (var name in elements.AllTulipParamKeys())
            {
                PopulateList4NonConfigData(paramsList, commandList, TableName.TulipParamInfo, name, elements.GetTulipParam(name));
            }

            foreach (var name in elements.AllInstrumentFavoriteKeys())
            {
                PopulateList4NonConfigData(paramsList, commandList, TableName.InstrumentFavorites, name, elements.GetInstrumentFavorite(name, FavoriteValue.kNotSet).ToString());
            }

            //Execute all the commands inside a transaction
            if (commandList.Count > 0)
            {
                //Execute list of statements in one transaction
                ExecuteNonQuery(commandList, paramsList);
            }
        }

        /// <summary>
        /// This method returns a list of projection/visa alias names from DB  Projection_id=alias_name
        /// </summary>
        /// <returns>List containing NameValueElement instances</returns>
        public List<NameValueElement> GetConfigAgentMap()
        {
            var list = new List<NameValueElement>();
            try
            {
                list = GetNameValueElements(TableName.TulipAliasInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
            }
            return list;
        }

        /// <summary>
        /// This method saves a Agent Alias 
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void SaveOrUpdateConfigAgentMap(NameValueElement nameValueElement)
        {
            try
            {
                SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipAliasInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method deletes a Agent Alias 
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void DeleteConfigAgentMap(NameValueElement nameValueElement)
        {
            try
            {
                DeleteNameValueElement(nameValueElement, TableName.TulipAliasInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method returns a list of dorbelio names from DB  Name=Value
        /// </summary>
        /// <returns>List containing NameValueElement instances</returns>
        public List<NameValueElement> GetDorbelioInfo()
        {
            var list = new List<ConnectionExpert.Server.Framework.NameValueElement>();
            try
            {
                list = GetNameValueElements(TableName.DorbelioInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
            return list;
        }

        /// <summary>
        /// This method saves a Dorbelio Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void SaveOrUpdateDorbelioInfo(NameValueElement nameValueElement)
        {
            try
            {
                SaveOrUpdateNameValueElement(nameValueElement, TableName.DorbelioInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method deletes a Dorbelio Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void DeleteDorbelioInfo(NameValueElement nameValueElement)
        {
            try
            {
                DeleteNameValueElement(nameValueElement, TableName.DorbelioInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method returns a list of visa names from DB  Name=Value
        /// </summary>
        /// <returns>List containing NameValueElement instances</returns>
        public List<NameValueElement> GetVisaInfo()
        {
            var list = new List<ConnectionExpert.Server.Framework.NameValueElement>();
            try
            {
                list = GetNameValueElements(TableName.VisaInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
            return list;
        }

        /// <summary>
        /// This method saves Visa Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void SaveOrUpdateVisaInfo(NameValueElement nameValueElement)
        {
            try
            {
                SaveOrUpdateNameValueElement(nameValueElement, TableName.VisaInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method deletes Visa Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void DeleteVisaInfo(NameValueElement nameValueElement)
        {
            try
            {
                DeleteNameValueElement(nameValueElement, TableName.VisaInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method returns a list of tulip param info from DB  Key=Value
        /// </summary>
        /// <returns>List containing NameValueElement instances</returns>
        public List<NameValueElement> GetTulipParamInfo()
        {
            var list = new List<NameValueElement>();
            try
            {
                list = GetNameValueElements(TableName.TulipParamInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
            return list;
        }

        /// <summary>
        /// This method saves Tulip Param Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void SaveOrUpdateTulipParamInfo(NameValueElement nameValueElement)
        {
            try
            {
                SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipParamInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method deletes Tulip Param Info
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void DeleteTulipParamInfo(NameValueElement nameValueElement)
        {
            try
            {
                DeleteNameValueElement(nameValueElement, TableName.TulipParamInfo);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method returns a list of instrument favorites from DB  Name=Value
        /// </summary>
        /// <returns>List containing NameValueElement instances</returns>
        public List<NameValueElement> GetInstrumentFavorites()
        {
            var list = new List<ConnectionExpert.Server.Framework.NameValueElement>();
            try
            {
                list = GetNameValueElements(TableName.InstrumentFavorites);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
            return list;
        }

        /// <summary>
        /// This method saves Instrument Favorite
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void SaveOrUpdateInstrumentFavorite(NameValueElement nameValueElement)
        {
            try
            {
                SaveOrUpdateNameValueElement(nameValueElement, TableName.InstrumentFavorites);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// This method deletes Instrument Favorite
        /// </summary>
        /// <param name="nameValueElement">name value element</param>
        public void DeleteInstrumentFavorite(NameValueElement nameValueElement)
        {
            try
            {
                DeleteNameValueElement(nameValueElement, TableName.InstrumentFavorites);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// A object used to lock objects while writing
        /// </summary>
        public object WriteSyncObject { get { return s_connectionLock; } }

        /// <summary>
        /// Gets or sets the number of seconds to wait to complete. 
        /// </summary>
        public int CommandTimeoutSeconds { get => _commandTimeoutSeconds; set => _commandTimeoutSeconds = value; }

        /// <summary>
        /// Return the name of db file name that is attached to this connsection
        /// </summary>
        public string DataBaseFileName
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// Properly is to Get all table names existing in db
        /// </summary>
        public List<string> TableList
        {
            get
            {
                var tableList = new List<string>();
                try
                {
                    lock (s_connectionLock)
                    {
                        OpenConnection();

                        string sql = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;"; // get the names of the tables

                        using (SQLiteCommand cmd2 = _connection.CreateCommand())
                        {
                            cmd2.CommandTimeout = CommandTimeoutSeconds;
                            cmd2.CommandText = sql;

                            using (SQLiteDataReader reader = cmd2.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    tableList.Add(reader.GetString(0)); // add the table name to the list
                                }
                            }
                        }
                        CloseConnection();
                    }
                }
                catch(Exception ex)
                {
                    mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                }
                return tableList;
            }
        }

        /// <summary>
        /// Get a list of column names associated with a db table
        /// </summary>
        /// <param name="tableName">table to be queried</param>
        /// <returns>a list of column names</returns>
        public List<string> GetColumnNames(string tableName)
        {
            List<string> columnNames = new List<string>();
            try
            {
                lock (s_connectionLock)
                {
                    OpenConnection();

                    //ASCII Description of the Schema - this will give us a complete list of all tables and all colomns
                    string sql = String.Format("PRAGMA table_info('{0}');", tableName.Replace("'", "''"));//Table info for a table

                    SQLiteDataReader reader = null;
                    using (SQLiteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.CommandTimeout = CommandTimeoutSeconds;
                        cmd.CommandText = sql;
                        reader = cmd.ExecuteReader();
                    };

                    if (reader != null)
                    {
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                columnNames.Add(reader[1].ToString());
                            }
                        }
                    }

                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
            }

            return columnNames;
        }

        /// <summary>
        /// Get all the content inside a table
        /// </summary>
        /// <param name="tableName">the Table to be queried</param>
        /// <returns>a list of content</returns>
        public List<List<string>> GetTableContents(string tableName)
        {
            var colList = GetColumnNames(tableName);

            List<List<string>> tableContents = new List<List<string>>();

            tableContents.Add(colList);

            try
            {
                lock (s_connectionLock)
                {
                    OpenConnection();

                    string sql = String.Format("SELECT * FROM '{0}';", tableName.Replace("'", "''"));
                    SQLiteDataReader reader = null;
                    using (SQLiteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.CommandTimeout = CommandTimeoutSeconds;
                        cmd.CommandText = sql;
                        reader = cmd.ExecuteReader();
                    }

                    if (reader != null)
                    {
                        using (reader)
                        {
                            while (reader.Read())
                            {

                                List<string> rowValues = new List<string>();

                                foreach (var columnName in colList)
                                {
                                    string str = reader[columnName].ToString();
                                    rowValues.Add(str);
                                }

                                tableContents.Add(rowValues);
                            }
                        }
                    }

                    CloseConnection();
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
            }

            return tableContents;
        }

        /// <summary>
        /// Non query
        /// </summary>
        /// <param name="cmdText"></param>
        public void NonQuery(string cmdText)
        {
            try
            {
                ExecuteNonQuery(cmdText, null);
            }
            catch (Exception ex)
            {
                mLogger.LogError(string.Format("SQLite Exception: {0}", ex.ToString()));
                throw;
            }
        }

        /// <summary>
        /// Sets the SQLite open mode to 'serialized' on-the-fly
        /// </summary>

        public static void SetSQLiteSerializedMode()
        {
            try
            {
                //If this function is invoked while SQLite is operating and threads may be using the database, undefined behavior results.
                SqliteShutdown();

                //SQLite is operating in multi-thread mode, so set serialized mode so that any thread 
                //can access sqlite database.  It will prevent corruption in interops.
                SqliteConfig(SqliteSerializedMode);

                //Reset the library after calling shutdown to restore normal operation
                SqliteInitialize();
            }
            catch (Exception)
            {
                throw;
            }
        }
        #region internal functions of this class

        /// <summary>
        /// Open connection.  
        /// </summary>
        private void OpenConnection()
        {
            if (!_connectionIsOpen)
            {
                try
                {
                    _connection.Open();
                    _connectionIsOpen = true;
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger, String.Format("Fail to open connection to '{0}'", _dbConnectionString));
                    throw;
                }
            }
        }

        /// <summary>
        /// Close Connection
        /// </summary>
        private void CloseConnection()
        {
            if (!_leaveConnectionOpen && _connectionIsOpen)
            {
                _connection.Close();
                _connectionIsOpen = false; //Connection is closed;
            }
        }


        /// <summary>
        /// This method gets data from database for any query that returns back id key, name and values
        /// </summary>
        /// <param name="tableName">string</param>
        /// <returns>DataAccessElement</returns>
        private List<DataAccessElement> GetDataAccessElements(string tableName)
        {
            //Dictionary to store config data
            Dictionary<string, DataAccessElement> records =
                               new Dictionary<string, DataAccessElement>(StringComparer.OrdinalIgnoreCase);

            string sql = String.Format("SELECT * FROM '{0}';", tableName);

            OpenConnection();

            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandTimeout = CommandTimeoutSeconds;
                cmd.CommandText = sql;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            string idKey = reader[ColumnName.IdKey].ToString();
                            string name = reader[ColumnName.Name].ToString();
                            string value = reader[ColumnName.Value].ToString();

                            DataAccessElement dataAccessElement;
                            if (!records.ContainsKey(idKey))
                            {
                                //Create a config element if it doesn't exist
                                var tempElement = new DataAccessElement(idKey);
                                records.Add(idKey, tempElement);
                            }

                            dataAccessElement = records[idKey];

                            //Fill in the instr properties
                            if (name == "RecordType")
                            {
                                dataAccessElement.Type = value;
                            }
                            else
                            {
                                dataAccessElement.Properties.Add(name, value);
                            }
                        }
                    }
                }
            }
            
            //Get List<DataAccessElement> from dictionary
            return records.Values.ToList();
        }

        /// <summary>
        /// This method save a instr config data which for instrument or project config data.
        /// </summary>
        /// <param name="dataAccessElement">dataAccessElement</param>
        /// <param name="tableName">table name</param>
        private void SaveOrUpdateDataAccessElement(
            DataAccessElement dataAccessElement, string tableName)
        {
            //First generate db table insert string
            List<string> cmdList = new List<string>();
            List<SQLiteParameter[]> paramsList = new List<SQLiteParameter[]>();

            string idKey = dataAccessElement.Key;
            string insertCommand = "";
            bool hasRecordTypeInDb = false;
            foreach (var item in dataAccessElement.Properties)
            {
                SQLiteParameter[] tempParams = null;

                insertCommand = GenerateTableInsertString(tableName, idKey, item.Key, item.Value, out tempParams);
                cmdList.Add(insertCommand);
                paramsList.Add(tempParams);

                if (item.Key == "RecordType")
                {
                    hasRecordTypeInDb = true;
                }
            }
            
            //Need to add the record type before storing it in db.
            if (!hasRecordTypeInDb)
            {
                SQLiteParameter[] recordTypeParams = null;
                insertCommand = GenerateTableInsertString(tableName, idKey, "RecordType", dataAccessElement.Type, out recordTypeParams);

                cmdList.Add(insertCommand);
                paramsList.Add(recordTypeParams);
            }

            bool ownTransaction = (_transaction == null);
            if (ownTransaction)
            {
                BeginTransaction();
            }
            try
            {
                //Second delete the existing element
                DeleteDataAccessElement(dataAccessElement, tableName);

                //Third Save or update the element- execute the list of statements in one transaction
                ExecuteNonQuery(cmdList, paramsList);

                if (ownTransaction)
                {
                    CommitTransaction();
                }
            }
            catch
            {
                if (ownTransaction)
                {
                    RollbackTransaction();
                }
                throw;
            }
        }

        /// <summary>
        /// This method deletes a data access element.
        /// </summary>
        /// <param name="dataAccessElement">DataAccessElement</param>
        /// <param name="tableName">table name</param>
        /// <returns>number of rows affected</returns>
        private int DeleteDataAccessElement(DataAccessElement dataAccessElement, string tableName)
        {
            //Delete all rows of the element from the table
            var cmd = String.Format("DELETE FROM {0} WHERE {1} = @VALUE", tableName, ColumnName.IdKey);

            var paramArray = new SQLiteParameter[] { new SQLiteParameter("@VALUE", dataAccessElement.Key) };

            return ExecuteNonQuery(cmd, paramArray);
        }


        /// <summary>
        /// This method gets all records from Name Value table
        /// </summary>
        /// <param name="tableName">string</param>
        /// <returns>NameValueElement</returns>
        private List<NameValueElement> GetNameValueElements(string tableName)
        {
            if (String.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            //List to store name values
            List<NameValueElement> listOfNameValues = new List<NameValueElement>();

            string sql = String.Format("SELECT * FROM '{0}';", tableName);

            OpenConnection();

            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandTimeout = CommandTimeoutSeconds;
                cmd.CommandText = sql;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            var name = reader[ColumnName.Name].ToString();
                            var value = reader[ColumnName.Value].ToString();

                            var nameValueElement = new NameValueElement(name, value);
                            listOfNameValues.Add(nameValueElement);
                        }
                    }
                }
            }

            return listOfNameValues;
        }

        /// <summary>
        /// This method executes two discrete operations, One to delete existing record and second to replace it with new value
        /// </summary>
        /// <param name="nameValueElement">NameValueElement instance to be saved</param>
        /// <param name="tableName">the db table name</param>
        private void SaveOrUpdateNameValueElement(NameValueElement nameValueElement, string tableName)
        {
            SQLiteParameter[] paramArray;
            var insertCommand = GenerateTableInsertString(tableName, nameValueElement.Name, nameValueElement.Value, out paramArray);
            try
            {
                //First delete any existing config for element
                DeleteNameValueElement(nameValueElement, tableName);
                ExecuteNonQuery(insertCommand, paramArray);
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This method deletes a name value pair from db table
        /// </summary>
        /// <param name="nameValueElement">name value pair element</param>
        /// <param name="tableName">the db table name</param>
        private void DeleteNameValueElement(NameValueElement nameValueElement, string tableName)
        {
            var cmd = String.Format("DELETE FROM {0} WHERE NAME = @NAME", tableName);
            var paramArray = new SQLiteParameter[] { new SQLiteParameter("@NAME", nameValueElement.Name) };
            ExecuteNonQuery(cmd, paramArray);
        }

        /// <summary>
        /// This method runs a query, and if there is a SQLITE_BUSY exception, it keeps trying for some
        /// time.  This will allow two apps to access the database simultaneously.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="maxLockWaitTime">maximum time to keep trying (ms)</param>
        /// <returns></returns>
        private int ExecuteNonQueryWithMultiTry(SQLiteCommand cmd, int maxLockWaitTime)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long starttime = sw.ElapsedMilliseconds;

            //Only try until max lock wait time is hit
            while (sw.ElapsedMilliseconds < (starttime + maxLockWaitTime))
            {
                try
                {
                    return cmd.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    //Database locked, Table locked - allows multiple applications to talk to database simultaneously.
                    mLogger.LogError(string.Format("SQLiteException : {0}", ex.ToString()));

                    if ((ex.ResultCode == SQLiteErrorCode.Busy) || (ex.ResultCode == SQLiteErrorCode.Locked))
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            mLogger.LogError(string.Format("SQLite re-try time exceeds maximum timeout value: {0}",maxLockWaitTime));

            throw new TimeoutException(string.Format("SQLite re-try time exceeds maximum timeout value: {0}", maxLockWaitTime));
        }

        /// <summary>
        /// This method executes a non query
        /// </summary>
        /// <param name="cmdText"></param>
        /// <param name="paramArray"></param>
        /// <returns>number of rows affected</returns>
        private int ExecuteNonQuery(string cmdText, SQLiteParameter[] paramArray)
        {
            int nRowChanged = 0;

            OpenConnection();

            using (SQLiteCommand updateCmd = _connection.CreateCommand())
            {
                updateCmd.CommandTimeout = CommandTimeoutSeconds;
                updateCmd.CommandText = cmdText;

                if ((paramArray != null) && (paramArray.Length > 0))
                {
                    updateCmd.Parameters.AddRange(paramArray);
                }

                nRowChanged = ExecuteNonQueryWithMultiTry(updateCmd, _maxLockWaitTime);
            }

            if (_transaction == null)
            {
                CloseConnection();
            }

            return nRowChanged;
        }

        /// <summary>
        /// This method executes a non query with a list of statements
        /// </summary>
        /// <param name="cmdList">list of statements</param>
        /// <param name="paramsList">list of parameter arrays, one per statement</param>
        private void ExecuteNonQuery(List<string> cmdList, List<SQLiteParameter[]> paramsList)
        {
            int nRowChanged = 0;

            if (cmdList.Count != paramsList.Count)
            {
                return;
            }

            OpenConnection();

            using (SQLiteCommand updateCmd = _connection.CreateCommand())
            {
                updateCmd.CommandTimeout = CommandTimeoutSeconds;

                for (int i = 0; i < cmdList.Count; i++)
                {
                    updateCmd.CommandText = cmdList[i];
                    if (paramsList[i] != null && paramsList[i].Length > 0)
                    {
                        updateCmd.Parameters.AddRange(paramsList[i]);
                    }

                    nRowChanged += ExecuteNonQueryWithMultiTry(updateCmd, _maxLockWaitTime);
                }
            }

            if (_transaction == null)
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// This method creates a 4 column table in db,column 2 is NO NULL and will store id key, column 3 is NOT NULL and Column 4 is NOT NULL.
        /// </summary>
        /// <param name="tableName">table name</param>
        private void Create4ColumnTable(string tableName)
        {
            lock (s_connectionLock)
            {
                OpenConnection();

                //Table schema
                var cmdText = String.Format("CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} TEXT NOT NULL, {3} TEXT NOT NULL, {4} TEXT NOT NULL);",
                                          tableName,
                                          ColumnName.Id,
                                          ColumnName.IdKey,
                                          ColumnName.Name,
                                          ColumnName.Value);

                ExecuteNonQuery(cmdText, null);

                CloseConnection();
            }
        }

        /// <summary>
        /// This method creates a 3 column table in db, Column 2 will store name and Column 3 will store value.
        /// </summary> 
        /// <param name="tableName">table name</param>
        private void Create3ColumnTable(string tableName)
        {
            lock (s_connectionLock)
            {
                OpenConnection();

                //Table schema
                var cmdText = String.Format("CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} TEXT NOT NULL, {3} TEXT NOT NULL);",
                                          tableName,
                                          ColumnName.Id,
                                          ColumnName.Name,
                                          ColumnName.Value);

                ExecuteNonQuery(cmdText, null);

                CloseConnection();
            }
        }
        
        /// <summary>
        /// This method creates a NORMAL index on the given columns of a table.
        /// </summary>
        /// <param name="indexName">Normal index name</param>
        /// <param name="tableName">table name</param>
        /// <param name="colArray">column names</param>
        private void CreateNormalIndex4Table(string indexName, string tableName, string[] colArray)
        {
            lock (s_connectionLock)
            {
                OpenConnection();

                var colStr = string.Join(",", colArray);
                var cmdText = String.Format("CREATE INDEX {0} on {1} ({2});", indexName, tableName, colStr);
                ExecuteNonQuery(cmdText, null);

                CloseConnection();
            }
        }
     
        /// <summary>
        /// This method populates nonconfig cmdList containing commands to be executed in a transaction
        /// </summary>
        /// <param name="paramsList">List of parameters list</param>
        /// <param name="sqlList">List of sql string</param>
        /// <param name="tableName">table name</param>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        private void PopulateList4NonConfigData(List<SQLiteParameter[]> paramsList, List<string> sqlList, string tableName, string key, string value)
        {

            var cmd = String.Format("DELETE FROM {0} WHERE NAME = @NAME", tableName);

            var cmd2 = String.Format("INSERT INTO {0} VALUES(NULL, @NAME, @VALUE)", tableName);

            paramsList.Add(new SQLiteParameter[] { new SQLiteParameter("@NAME", key) });

            paramsList.Add(new SQLiteParameter[] { new SQLiteParameter("@NAME", key), new SQLiteParameter("@VALUE", value) });

            sqlList.Add(cmd);

            sqlList.Add(cmd2);
        }

        /// <summary>
        /// This method generates table insert string "INSERT INTO <TABLE_NAME> VALUES(NULL, ?, ?, ?)" and fills in the parameter array
        /// </summary>
        /// <param name="tableName">table name to be inserted into</param>
        /// <param name="persistentId">persistent id to be inserted into a column</param>
        /// <param name="name">name to be inserted into a column</param>
        /// <param name="value">value to be inserted into a column</param>
        /// <param name="paramArray">out parameters</param>
        /// <returns></returns>
        private static string GenerateTableInsertString(string tableName, string persistentId, string name, string value, out SQLiteParameter[] paramArray)
        {
            //Skipping primary key but inserting next three column's data as it is
            var insertCommand = String.Format("INSERT INTO {0} VALUES(NULL, @PERSID, @NAME, @VALUE)", tableName);

            //Initialize output sqlparameter array
            paramArray = new SQLiteParameter[]{
                                      new SQLiteParameter("@PERSID",persistentId),
                                      new SQLiteParameter("@NAME",name),
                                      new SQLiteParameter("@VALUE",value)
                                     };
            return insertCommand;
        }

        /// <summary>
        /// This method generates table insert string "INSERT INTO <TABLE_NAME> VALUES(NULL, ?, ?)" and
        /// fills in the parameter list
        /// </summary>
        /// <param name="tableName">table name to be inserted into</param>
        /// <param name="name">name to be inserted into a column</param>
        /// <param name="value">value to be inserted into a column</param>
        /// <param name="paramArray">out parameters</param>
        /// <returns></returns>
        private static string GenerateTableInsertString(string tableName, string name, string value, out SQLiteParameter[] paramArray)
        {
            //Skipping primary key but inserting next two column's data as it is
            var insertCommand = String.Format("INSERT INTO {0} VALUES(NULL, @NAME, @VALUE)", tableName);

            //Initialize output sqlparameter array
            paramArray = new SQLiteParameter[]{
                                      new SQLiteParameter("@NAME",name),
                                      new SQLiteParameter("@VALUE",value)
                                     };
            return insertCommand;
        }
        #endregion

        #region SQLite interop dll functions used to convert sqlite3 normal mode to serialized mode

        [DllImport("SQLite.Interop.dll", EntryPoint = "sqlite3_initialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SqliteInitialize();

        [DllImport("SQLite.Interop.dll", EntryPoint = "sqlite3_shutdown", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SqliteShutdown();

        [DllImport("SQLite.Interop.dll", EntryPoint = "sqlite3_config", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SqliteConfig(int option);

        #endregion

        #region data members

        /// <summary>
        /// Connection object
        /// </summary>
        private SQLiteConnection _connection;

        /// <summary>
        /// Transaction object
        /// </summary>
        private SQLiteTransaction _transaction;

        /// <summary>
        /// Serialized threading mode option of sqlite3_config
        /// </summary>
        private const int SqliteSerializedMode = 3;

        /// <summary>
        /// Connection string
        /// </summary>
        private string _dbConnectionString = String.Empty;

        /// <summary>
        /// Path of the db file
        /// </summary>
        private string _filePath = String.Empty;

        /// <summary>
        /// Logger
        /// </summary>
        private ILogger mLogger;

        //Command timeout(Seconds), default value 30
        private static int _commandTimeoutSeconds_default = 30;

        private int _commandTimeoutSeconds = _commandTimeoutSeconds_default;


        /// <summary>
        /// connection 
        /// </summary>
        private bool _connectionIsOpen = false;


        /// <summary>
        /// user max lock wait time for database connection issues(ms)
        /// </summary>
        private int _maxLockWaitTime = 5 * 1000; //Maximum lock wait time in ms

        /// <summary>
        /// Determines if the connection is kept open during an operation. This increases performance since connections in sqlite
        /// are expensive
        /// </summary>
        private bool _leaveConnectionOpen = true;

        /// <summary>
        /// Inner class for sqlite table names
        /// </summary>
        private struct TableName
        {
            public const string ConfigData = "ConfigData";
            public const string InstrAliasInfo = "InstrAliasInfo";
            public const string DorbelioInfo = "DorbelioInfo";
            public const string VisaInfo = "VisaInfo";
            public const string TulipParamInfo = "TulipParamInfo";
            public const string TulipAliasInfo = "TulipAliasInfo";
            public const string InstrumentFavorites = "InstrumentFavorites";
        };

        /// <summary>
        /// Inner class for sqlite table column names
        /// </summary>
        private struct ColumnName
        {
            public const string Id = "ID";
            public const string IdKey = "IDKEY";
            public const string Name = "NAME";
            public const string Value = "VALUE";
        }

        /// <summary>
        /// Inner class for index names
        /// </summary>
        private struct IndexName
        {
            public const string ConfigDataIDKey = "ConfigDataIDKeyINX";
        }

        /// <summary>
        /// member data
        /// </summary>
        private static object s_connectionLock = new object();
        private static object s_checkFileLock = new object();
        private static bool s_dbExistenceChecked = false;
        private string _dbSchemaVersionValue = "1.0";

        #endregion
    }
}
