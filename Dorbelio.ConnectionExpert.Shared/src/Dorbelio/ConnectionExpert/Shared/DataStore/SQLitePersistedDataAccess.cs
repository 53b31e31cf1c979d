/*
 * Stores the tool's settings in a SQLite file through one class that owns a connection per
 * instance. The first instance in the process checks the file under a static lock; when the file
 * is missing or empty, it creates seven tables, an index and a schema version row, and later
 * instances just open the file. Public get, save and delete methods route to a few private helpers
 * that read whole tables or replace rows by deleting and then inserting them. Every write goes
 * through a retry loop that waits out busy or locked errors. The connection is closed after each
 * write unless a transaction begun with BeginTransaction is still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Diagnostics;
using System.Threading;

using Connectivity.CommonOsAbstractions;
using Dorbelio.ConnectionExpert.SharedNames;
using Dorbelio.ConnectionExpert.CommonUtilities;

namespace Dorbelio.ConnectionExpert.Shared.DataStore
{
	/// <summary>
	/// Connection and transaction state live in instance fields, while the locks and the existence
	/// check are static, so every instance in the process shares them.
	/// </summary>
	public class SQLitePersistedDataAccess : IPersistedDataAccess, IDisposable
	{
		#region Constants

		/// <summary>
		/// Names of the seven tables; some statements insert them into SQL text unquoted, so each
		/// must stay a plain identifier.
		/// </summary>
		struct TableName
		{
			public const string ConfigData = "ConfigData";
			public const string InstrAliasInfo = "InstrAliasInfo";
			public const string DorbelioInfo = "DorbelioInfo";
			public const string VisaInfo = "VisaInfo";
			public const string TulipParamInfo = "TulipParamInfo";
			public const string TulipAliasInfo = "TulipAliasInfo";
			public const string InstrumentFavorites = "InstrumentFavorites";
		}

		/// <summary>
		/// Column names for both table shapes: four-column tables have ID, IDKEY, NAME and VALUE,
		/// and three-column tables drop IDKEY. Inserts give values by position rather than by these
		/// names, so column order matters.
		/// </summary>
		struct ColumnName
		{
			public const string Id = "ID";
			public const string IdKey = "IDKEY";
			public const string Name = "NAME";
			public const string Value = "VALUE";
		}

		/// <summary>
		/// Index over the IDKEY column of ConfigData, which covers the per-key deletes done when a
		/// configuration record is saved or deleted.
		/// </summary>
		struct IndexName
		{
			public const string ConfigDataIDKey = "ConfigDataIDKeyINX";
		}

		/// <summary>
		/// Starting value of CommandTimeoutSeconds, in seconds, given to every command this class
		/// creates.
		/// </summary>
		static int _commandTimeoutSeconds_default = 30;

		#endregion

		#region Private Variables

		/// <summary>
		/// Shared by all instances; it guards table creation and the metadata reads, and it is
		/// handed out through WriteSyncObject. The save, get and delete methods do not take it
		/// themselves.
		/// </summary>
		static object s_connectionLock = new object();
		static object s_checkFileLock = new object();
		/// <summary>
		/// Set after the first constructor runs its file check, even when settings is null, so the
		/// create-if-missing step happens at most once while this class is loaded.
		/// </summary>
		static bool s_dbExistenceChecked = false;

		string _filePath = string.Empty;
		SQLiteConnection _connection;
		int _commandTimeoutSeconds = _commandTimeoutSeconds_default;
		ILogToFile _log;
		/// <summary>
		/// Tracks whether Open has been called without a matching Close, so OpenConnection and
		/// CloseConnection can be called repeatedly; this flag, not the connection's own state,
		/// decides what they do.
		/// </summary>
		bool _connectionIsOpen = false;
		/// <summary>
		/// When true, CloseConnection does nothing; Dispose clears it before closing.
		/// </summary>
		bool _leaveConnectionOpen = false;
		/// <summary>
		/// Upper bound, in milliseconds, on retrying a write that keeps failing with busy or
		/// locked.
		/// </summary>
		int _maxLockWaitTime = 5000;   // 5 seconds

		/// <summary>
		/// Non-null between BeginTransaction and commit or rollback; while set, the ExecuteNonQuery
		/// helpers leave the connection open.
		/// </summary>
		SQLiteTransaction _transaction = null;

        /// <summary>
        /// Connection options without a file; the data store path is appended once, in whichever
        /// constructor branch builds the connection. WAL journal mode lets readers proceed while
        /// another connection writes.
        /// </summary>
        string _dbConnectionString = string.Empty;
        /// <summary>
        /// Written as the DbSchemaVersion row of DorbelioInfo, and only when the file is created.
        /// </summary>
        string _dbSchemaVersionValue = "1.0";
        #endregion

		#region Constructor (and Destructor)

		/// <summary>
		/// Without settings, no connection is built or opened. With settings, the first call in the
		/// process may create the schema, and every call ends with the connection open.
		/// </summary>
		public SQLitePersistedDataAccess(IAppConfig settings, ILogToFile log = null)
		{
			_log = log;

            _dbConnectionString = @"Pooling=true;Journal Mode=WAL;Data Source=";

			// The static lock makes concurrent first constructions wait, so only one of them
			// inspects and possibly creates the file.
			lock (s_checkFileLock)
			{
				if (!s_dbExistenceChecked)
				{
					bool bCreationRequired = false;

					if (settings != null)
					{
						_filePath = settings.DataStorePath;
						FileInfo fInfo = new FileInfo(_filePath);

						if (!fInfo.Exists)
						{
							bCreationRequired = true;
						}
						else if (fInfo.Length == 0)
						{
							// A zero-length file holds no schema, so it is deleted and rebuilt as
							// if it were missing.
							bCreationRequired = true;
							fInfo.Delete();
						}

						if (bCreationRequired)
						{
							// Building the connection here leaves _connection non-null, so the
							// later block reuses it instead of appending the path a second time.
							_dbConnectionString += _filePath;
							_connection = new SQLiteConnection(_dbConnectionString);
							if (_connection == null)
							{
								throw new FileNotFoundException(_filePath + " could not be opened");
							}

							// Create tables
							Create4ColumnTable(TableName.ConfigData);
							// InstrAliasInfo shares the four-column shape of ConfigData because
							// both hold keyed records; the remaining tables store single NAME and
							// VALUE pairs.
							Create4ColumnTable(TableName.InstrAliasInfo);
							Create3ColumnTable(TableName.DorbelioInfo);
							Create3ColumnTable(TableName.VisaInfo);
							Create3ColumnTable(TableName.TulipParamInfo);
							Create3ColumnTable(TableName.TulipAliasInfo);
							Create3ColumnTable(TableName.InstrumentFavorites);

							// Create Indexes
							CreateNormalIndex4Table(IndexName.ConfigDataIDKey, TableName.ConfigData, new string[] { ColumnName.IdKey });

							// Add DbSchemaVersion element//
							AddDbSchemaVersion();
						}
					}
					// Set outside the settings check, so a first construction with null settings
					// skips the file check for every later instance too.
					s_dbExistenceChecked = true;
				}
			}
			if (settings != null)
			{
				// Reached by every instance whose constructor did not create the file; it joins
				// the path the same way the creation branch does.
				if (_connection == null)
				{
					_filePath = settings.DataStorePath;

					_dbConnectionString += _filePath;
					_connection = new SQLiteConnection(_dbConnectionString);
					if (_connection == null)
					{
						throw new FileNotFoundException(_filePath + " could not be opened");
					}
				}
				// Leaves the connection open after construction; the first write outside a
				// transaction closes it.
				OpenConnection();
			}
		}

        /// <summary>
        /// Goes through the normal delete-then-insert path, so it also works when a DbSchemaVersion
        /// row already exists.
        /// </summary>
        private void AddDbSchemaVersion()
        {
            NameValueElement element = new NameValueElement("DbSchemaVersion", _dbSchemaVersionValue);
            SaveOrUpdateDorbelioInfo(element);
        }

		~SQLitePersistedDataAccess()
		{ 
		}
		
		/// <summary>
		/// Clearing _leaveConnectionOpen first makes CloseConnection really close before the
		/// connection object is released; a second call does nothing because _connection is then
		/// null.
		/// </summary>
		public void Dispose()
		{
            if (_connection != null)
            {
                _leaveConnectionOpen = false;
                CloseConnection();

                _connection.Dispose();
                _connection = null;
            }
		}
		#endregion

		#region Transaction functions
		/// <summary>
		/// Opens the connection and starts a transaction on it. Until commit or rollback, the
		/// ExecuteNonQuery helpers skip their closing step, so a series of writes runs on one open
		/// connection.
		/// </summary>
		public void BeginTransaction()
		{
			OpenConnection();
			_transaction = _connection.BeginTransaction();
		}

		/// <summary>
		/// Commits only when a transaction is pending on an open connection, then tries to close in
		/// every case, so calling it without BeginTransaction just closes the connection.
		/// </summary>
		public void CommitTransaction()
		{
			if (_connection != null && _connectionIsOpen && _transaction != null)
			{
				_transaction.Commit();
				_transaction = null;
			}
			CloseConnection();
		}

		/// <summary>
		/// Unlike commit, this closes the connection only after a successful rollback; a failed
		/// rollback is logged and swallowed, leaving _transaction and the connection as they were.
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
				catch (Exception e)
				{
					if (_log != null)
					{
						_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
							, LogUtilities.MethodName(this));
					}
				}
			}
		}
		#endregion

		#region IPersistedDataAccess required functions

		#region Config Data
		/// <summary>
		/// Returns the records from ConfigData followed by those from InstrAliasInfo in one list,
		/// so callers can tell the two sources apart only by the records' contents. Any failure is
		/// logged and rethrown.
		/// </summary>
		public List<DataAccessElement> GetConfigElements()
		{
			List<DataAccessElement> elements = new List<DataAccessElement>();
			try
			{
				elements = GetDataAccessElements(TableName.ConfigData);
				List<DataAccessElement> aliasElements = GetDataAccessElements(TableName.InstrAliasInfo);
				if (aliasElements != null && aliasElements.Count > 0)
				{
					elements.AddRange(aliasElements);
				}
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
			return elements;
		}

		/// <summary>
		/// isAlias selects InstrAliasInfo instead of ConfigData; in either table, the record's
		/// existing rows are replaced.
		/// </summary>
		public void SaveOrUpdateConfigElement(DataAccessElement dataAccessElement, bool isAlias = false)
		{
			try
			{
				SaveOrUpdateDataAccessElement(dataAccessElement,
					isAlias ? TableName.InstrAliasInfo : TableName.ConfigData);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Deletes from ConfigData first and, only when no row there was removed, from
		/// InstrAliasInfo. A write that timed out on the lock throws instead, so no fallback
		/// delete is attempted.
		/// </summary>
		public void DeleteConfigElement(DataAccessElement dataAccessElement)
		{
			try
			{
				int delCount = DeleteDataAccessElement(dataAccessElement, TableName.ConfigData);
				if (delCount <= 0)
				{
					DeleteDataAccessElement(dataAccessElement, TableName.InstrAliasInfo);
				}
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}
		#endregion

		#region 'Non' Config Data
		/// <summary>
		/// Collects a delete and an insert for each key across four tables and runs them all in one
		/// call, so each key's row is replaced with its current value. Missing DORBELIO or VISA values
		/// become empty strings, and favourites are stored as the text of their FavoriteValue, with
		/// NotSet as the fallback. Nothing runs when there are no keys.
		/// </summary>
		public void SaveNonConfigData(NonconfigData elements)
		{
			List<String> sqlList = new List<String>();
			List<SQLiteParameter[]> paramsList = new List<SQLiteParameter[]>();

			foreach (string dorbelioInfoKey in elements.AllDorbelioInfoKeys())
			{
				PopulateList4NonConfigData(paramsList, sqlList, TableName.DorbelioInfo
					, dorbelioInfoKey, elements.GetDorbelioInfo(dorbelioInfoKey, string.Empty));
			}

			foreach (string visaInfoKey in elements.AllVisaInfoKeys())
			{
				PopulateList4NonConfigData(paramsList, sqlList, TableName.VisaInfo
					, visaInfoKey, elements.GetVisaInfo(visaInfoKey, string.Empty));
			}

			foreach (string tulipParamKey in elements.AllTulipParamKeys())
			{
				PopulateList4NonConfigData(paramsList, sqlList, TableName.TulipParamInfo
					, tulipParamKey, elements.GetTulipParam(tulipParamKey));
			}

			foreach (string instrumentFavorite in elements.AllInstrumentFavoriteKeys())
			{
				PopulateList4NonConfigData(paramsList, sqlList, TableName.InstrumentFavorites,
					instrumentFavorite, elements.GetInstrumentFavorite(instrumentFavorite, FavoriteValue.NotSet).ToString());
			}

			if (sqlList.Count > 0)
			{
				ExecuteNonQuery(sqlList, paramsList);
			}
		}
		#endregion

		#region Config Agent Map
		/// <summary>
		/// NOTE: The value returned for an agent map (tulip alias) is the ip address
		/// </summary>
		/// <returns></returns>
		public List<NameValueElement> GetConfigAgentMap()
		{
			List<NameValueElement> elements = new List<NameValueElement>();
			// Unlike the other getters, a failure here is logged and an empty list is returned
			// instead of an exception.
			try
			{
				elements = GetNameValueElements(TableName.TulipAliasInfo);
			}
			catch (Exception ee)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", ee.ToString())
						, LogUtilities.MethodName(this));
				}
			}
			return elements;
		}

		/// <summary>
		/// Replaces the TulipAliasInfo row with the same NAME by deleting it first and then
		/// inserting the new value.
		/// </summary>
		public void SaveOrUpdateConfigAgentMap(NameValueElement nameValueElement)
		{
			try
			{
				SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipAliasInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Removes every TulipAliasInfo row whose NAME matches; the element's value is ignored.
		/// </summary>
		public void DeleteConfigAgentMap(NameValueElement nameValueElement)
		{
			try
			{
				DeleteNameValueElement(nameValueElement, TableName.TulipAliasInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}
		#endregion

		#region Get Non-Config Data
		/// <summary>
		/// Reads the whole DorbelioInfo table, one element per row in the order SQLite returns them;
		/// errors are logged and rethrown.
		/// </summary>
		public List<NameValueElement> GetDorbelioInfo()
		{
			List<NameValueElement> elements = new List<NameValueElement>();
			try
			{
				return GetNameValueElements(TableName.DorbelioInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Also used during file creation to write the schema version row.
		/// </summary>
		public void SaveOrUpdateDorbelioInfo(NameValueElement nameValueElement)
		{
			try
			{
				SaveOrUpdateNameValueElement(nameValueElement, TableName.DorbelioInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Matches on NAME only, so every DorbelioInfo row with that name is removed.
		/// </summary>
		public void DeleteDorbelioInfo(NameValueElement nameValueElement)
		{
			try
			{
				DeleteNameValueElement(nameValueElement, TableName.DorbelioInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Same pattern as GetDorbelioInfo, over the VisaInfo table.
		/// </summary>
		public List<NameValueElement> GetVisaInfo()
		{
			List<NameValueElement> elements = new List<NameValueElement>();
			try
			{
				return GetNameValueElements(TableName.VisaInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Replaces by NAME in VisaInfo: any existing row with that name is deleted before the
		/// insert.
		/// </summary>
		public void SaveOrUpdateVisaInfo(NameValueElement nameValueElement)
		{
			try
			{
				SaveOrUpdateNameValueElement(nameValueElement, TableName.VisaInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Removes all VisaInfo rows with the element's NAME.
		/// </summary>
		public void DeleteVisaInfo(NameValueElement nameValueElement)
		{
			try
			{
				DeleteNameValueElement(nameValueElement, TableName.VisaInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Reads TulipParamInfo, the table SaveNonConfigData fills from its tulip parameter keys.
		/// </summary>
		public List<NameValueElement> GetTulipParamInfo()
		{
			List<NameValueElement> elements = new List<NameValueElement>();
			try
			{
				return GetNameValueElements(TableName.TulipParamInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Replaces by NAME in TulipParamInfo through the same delete-then-insert helper.
		/// </summary>
		public void SaveOrUpdateTulipParamInfo(NameValueElement nameValueElement)
		{
			try
			{
				SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipParamInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Removes all TulipParamInfo rows with the element's NAME.
		/// </summary>
		public void DeleteTulipParamInfo(NameValueElement nameValueElement)
		{
			try
			{
				DeleteNameValueElement(nameValueElement, TableName.TulipParamInfo);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Values come back as stored text, such as the FavoriteValue names written by
		/// SaveNonConfigData; parsing them is left to the caller.
		/// </summary>
		public List<NameValueElement> GetInstrumentFavorites()
		{
			List<NameValueElement> elements = new List<NameValueElement>();
			try
			{
				return GetNameValueElements(TableName.InstrumentFavorites);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Stores the element's value string as given, without checking it against FavoriteValue.
		/// </summary>
		public void SaveOrUpdateInstrumentFavorite(NameValueElement nameValueElement)
		{
			try
			{
				SaveOrUpdateNameValueElement(nameValueElement, TableName.InstrumentFavorites);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}

		/// <summary>
		/// Removes all InstrumentFavorites rows with the element's NAME.
		/// </summary>
		public void DeleteInstrumentFavorite(NameValueElement nameValueElement)
		{
			try
			{
				DeleteNameValueElement(nameValueElement, TableName.InstrumentFavorites);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}
		#endregion

		#endregion

		#region Public Variables

		/// <summary>
		/// Exposes the static lock used for table creation and metadata reads, so callers can
		/// serialise their own work with those steps across all instances.
		/// </summary>
		public object WriteSyncObject
		{
			get { return s_connectionLock; }
		}

		/// <summary>
		/// Read when each command is created, so a change affects only later commands.
		/// </summary>
		public int CommandTimeoutSeconds
		{
			get { return _commandTimeoutSeconds; }
			set { _commandTimeoutSeconds = value; }
		} 

		/// <summary>
		/// Empty when the instance was built without settings.
		/// </summary>
		public string DataBaseFileName
		{
			get { return _filePath; }
		}

		/// <summary>
		/// Returns the list of table names in the database
		/// </summary>
		public List<string> TableList
		{
			// Lists tables from sqlite_master in name order. On any error it logs and returns
			// whatever was read so far, possibly an empty list, instead of throwing.
			get
			{
				List<string> tables = new List<string>();
				// Open a connection
				try
				{
					lock (s_connectionLock)
					{
						OpenConnection();
						string sql = @"SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";

						using (SQLiteCommand command = _connection.CreateCommand())
						{
							command.CommandTimeout = CommandTimeoutSeconds;
							command.CommandText = sql;
							using (SQLiteDataReader results = command.ExecuteReader())
							{
								while (results.Read())
								{
									tables.Add(results.GetString(0));
								}
							}
						}
						CloseConnection();
					}
				}
				catch (Exception e)
				{
					if (_log != null)
					{
						_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
							, LogUtilities.MethodName(this));
					}
				}
				return tables;
			}
		}

		/// <summary>
		/// Retrieves the names of the columns in the given table
		/// </summary>
		/// <param name="tableName">Name of the table to query</param>
		/// <returns></returns>
		public List<string> GetColumnNames(string tableName)
		{
			List<string> columnNames = new List<string>();

			try
			{
				// Held across open, read and close, so other code holding the same lock waits
				// until the connection is closed again.
				lock (s_connectionLock)
				{
					// Open Connection
					OpenConnection();

					// Retrieve the "PRAGMA" information for the given table which contains the column names
					string sql = string.Format("PRAGMA table_info('{0}');", (tableName ?? string.Empty).Replace("'", "''"));
					SQLiteDataReader results = null;
					using (SQLiteCommand command = _connection.CreateCommand())
					{
						command.CommandTimeout = CommandTimeoutSeconds;
						command.CommandText = sql;
						results = command.ExecuteReader();
					}

					if (results != null)
					{
						using (results)
						{
							while (results.Read())
							{
								columnNames.Add(results[1].ToString());
							}
						}
					}

					// Close Connection
					CloseConnection();
				}
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
			}

			return columnNames;
		}

		/// <summary>
		/// Retrieves all information in the table specified
		/// </summary>
		/// <param name="tableName">Name of table to query</param>
		/// <returns></returns>
		public List<List<string>> GetTableContents(string tableName)
		{
			// Column names are fetched first, with their own lock and their own open and close,
			// and become row zero of the result; even when a later step fails, that header row is
			// returned.
			List<string> columnNames = GetColumnNames(tableName);
			List<List<string>> tableContents = new List<List<string>>();
			tableContents.Add(columnNames);

			try
			{
				lock (s_connectionLock)
				{
					// Open Connection
					OpenConnection();

					// Retrieve  the contents of the table
					Dictionary<string, DataAccessElement> htTableContents = new Dictionary<string, DataAccessElement>(StringComparer.OrdinalIgnoreCase);
					List<DataAccessElement> elements = new List<DataAccessElement>();

					string sql = string.Format("SELECT * FROM '{0}';", (tableName ?? string.Empty).Replace("'", "''"));
					SQLiteDataReader results = null;
					using (SQLiteCommand command = _connection.CreateCommand())
					{
						command.CommandTimeout = CommandTimeoutSeconds;
						command.CommandText = sql;
						results = command.ExecuteReader();
					}

					if (results != null)
					{
						using (results)
						{
							while (results.Read())
							{
								List<string> row = new List<string>();
								// Values are read by the header's column names, so each row lines
								// up with row zero; NULL values become empty strings through
								// ToString.
								foreach (string col in columnNames)
								{
									var value = results[col];
									string valueString = value.ToString();
									row.Add(valueString);
								}
								tableContents.Add(row);
							}
						}
					}

					// Close Connection
					CloseConnection();
				}
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
			}

			return tableContents;
		}


		/// <summary>
		/// Executes the given SQL text
		/// </summary>
		/// <param name="cmdText"></param>
		public void NonQuery(string cmdText)
		{
			// Runs arbitrary SQL with no parameters through the retry loop. It returns nothing; a
			// lock timeout is logged and rethrown.
			try
			{
				ExecuteNonQuery(cmdText, null);
			}
			catch (Exception e)
			{
				if (_log != null)
				{
					_log.Error(string.Format("SQLite Exception: {0}", e.ToString())
						, LogUtilities.MethodName(this));
				}
				throw;
			}
		}


		#endregion

		#region Private DB Operational functions

		/// <summary>
		/// Opens only when the flag says the connection is closed, so nested callers can each call
		/// it safely before their work.
		/// </summary>
		private void OpenConnection()
		{
			if (!_connectionIsOpen)
			{
				_connection.Open();
				_connectionIsOpen = true;
			}
		}

		/// <summary>
		/// Skips closing while _leaveConnectionOpen is set; otherwise closes and clears the flag so
		/// the next OpenConnection reopens.
		/// </summary>
		private void CloseConnection()
		{
			if (!_leaveConnectionOpen && _connectionIsOpen)
			{
				_connection.Close();
				_connectionIsOpen = false;
			}
		}

		/// <summary>
		/// Rebuilds keyed records from rows of a four-column table. Rows sharing an IDKEY, compared
		/// without case, become one element; the RecordType row sets its Type, and every other row
		/// adds a property. For example, rows (K1, Addr, x) and (k1, RecordType, Instr) give one
		/// element K1 with Type Instr and property Addr = x. The connection is opened and left open
		/// afterwards.
		/// </summary>
		private List<DataAccessElement> GetDataAccessElements(string tableName)
		{
			Dictionary<string, DataAccessElement> htDataAccessElements = new Dictionary<string, DataAccessElement>(StringComparer.OrdinalIgnoreCase);
			List<DataAccessElement> elements = new List<DataAccessElement>();

			// Table names reach this helper only from the TableName constants.
			string sqlStr = string.Format("SELECT * FROM '{0}';", tableName);
			SQLiteDataReader results = null;
			OpenConnection();
			using (SQLiteCommand command = _connection.CreateCommand())
			{
				command.CommandTimeout = CommandTimeoutSeconds;
				command.CommandText = sqlStr;
				results = command.ExecuteReader();
			}
			if (results != null)
			{
				using (results)
				{
					while (results.Read())
					{
						string indexName = results[ColumnName.IdKey].ToString();
						string propName = results[ColumnName.Name].ToString();
						string propValue = results[ColumnName.Value].ToString();

						DataAccessElement dae;
						if (!htDataAccessElements.ContainsKey(indexName))
						{
							dae = new DataAccessElement(indexName);
							htDataAccessElements.Add(indexName, dae);
						}

						DataAccessElement element = htDataAccessElements[indexName];

						// This is specifically to handle this new record type field.
						if (propName == "RecordType")
						{
							element.Type = propValue;
						}
						else
						{
							element.Properties.Add(propName, propValue);
						}
					}
				}
			}
			return htDataAccessElements.Values.ToList();
		}

		/// <summary>
		/// Turns a record into one insert per property, plus a RecordType row taken from Type when
		/// no property already has that name; a record with two properties and no RecordType
		/// therefore yields three inserts. Without an open transaction, the delete and the inserts
		/// are committed as separate statements.
		/// </summary>
		private void SaveOrUpdateDataAccessElement(DataAccessElement dataAccessElement, string tableName)
		{
			List<String> sqlList = new List<String>();
			List<SQLiteParameter[]> paramsList = new List<SQLiteParameter[]>();

			string indexNameValue = dataAccessElement.Key;
			bool typeAdded = false;
			foreach (KeyValuePair<string, string> prop in dataAccessElement.Properties)
			{
				SQLiteParameter[] arg = null;
				var sqlString = GenerateTableInsertString(tableName, indexNameValue, prop.Key, prop.Value, out arg);
				sqlList.Add(sqlString);
				paramsList.Add(arg);

				if (prop.Key == "RecordType")
				{
					typeAdded = true;
				}
			}
			if (!typeAdded)
			{
				SQLiteParameter[] arg = null;
				var sqlString = GenerateTableInsertString(tableName, indexNameValue, "RecordType", dataAccessElement.Type, out arg);
				sqlList.Add(sqlString);
				paramsList.Add(arg);
			}

			// The delete must come first; otherwise the inserts would add rows beside the old ones
			// under the same IDKEY and old properties would survive.
			DeleteDataAccessElement(dataAccessElement, tableName);
			ExecuteNonQuery(sqlList, paramsList);
		}

		/// <summary>
		/// Removes every row of the record's key and returns how many were removed, which
		/// DeleteConfigElement uses to choose its fallback table. The count is zero when nothing
		/// matched; a lock retry timeout throws.
		/// </summary>
		private int DeleteDataAccessElement(DataAccessElement dataAccessElement, string tableName)
		{
			string sqlStr = string.Format("DELETE FROM {0} WHERE {1} = @VALUE", tableName, ColumnName.IdKey);
			SQLiteParameter[] args = { new SQLiteParameter("@VALUE", dataAccessElement.Key) };

			return ExecuteNonQuery(sqlStr, args);
		}

		/// <summary>
		/// NOTE:  The "TulipAliasInfo" table returns the <name> -- <ip address> combination
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		private List<NameValueElement> GetNameValueElements(string tableName)
		{
			// Builds one element per row from NAME and VALUE without grouping. Like
			// GetDataAccessElements, it opens the connection and leaves it open.
			List<NameValueElement> elements = new List<NameValueElement>();

			string sqlStr = string.Format("SELECT * FROM '{0}';", tableName);
			SQLiteDataReader results = null;
			OpenConnection();
			using (SQLiteCommand command = _connection.CreateCommand())
			{
				command.CommandTimeout = CommandTimeoutSeconds;
				command.CommandText = sqlStr;
				results = command.ExecuteReader();
			}
			if (results != null)
			{
				using (results)
				{
					while (results.Read())
					{
						string propName = results[ColumnName.Name].ToString();
						string propValue = results[ColumnName.Value].ToString();

						NameValueElement element = new NameValueElement(propName, propValue);
						elements.Add(element);
					}
				}
			}
			return elements;
		}

		/// <summary>
		/// Builds the insert first, then deletes any row with the same NAME and inserts, so a name
		/// keeps a single row. Both statements go through ExecuteNonQuery and close the connection
		/// unless a transaction is pending.
		/// </summary>
		private void SaveOrUpdateNameValueElement(NameValueElement nameValueElement, string tableName)
		{
			SQLiteParameter[] arg = null;
			var sqlString = GenerateTableInsertString(tableName, nameValueElement.Name, nameValueElement.Value, out arg);
			try
			{
				DeleteNameValueElement(nameValueElement, tableName);
				ExecuteNonQuery(sqlString, arg);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Matches on NAME alone, so all rows with that name are removed whatever their value.
		/// </summary>
		private void DeleteNameValueElement(NameValueElement nameValueElement, string tableName)
		{
			string sqlStr = string.Format("DELETE FROM {0} WHERE NAME = @NAME", tableName);
			SQLiteParameter[] args = { new SQLiteParameter("@NAME", nameValueElement.Name) };
			ExecuteNonQuery(sqlStr, args);
		}

		/// <summary>
		/// Runs the command, retrying every 10 ms while SQLite reports busy or locked, until
		/// maxLockWaitTime milliseconds have passed; with the default 5000, that allows at most
		/// about 500 attempts. Any other SQLite error is rethrown at once, and non-SQLite
		/// exceptions pass straight through. Each failed attempt is logged. When time runs out, it
		/// logs again and throws a TimeoutException.
		/// </summary>
		private int ExecuteNonQueryWithMultiTry(SQLiteCommand cmd, int maxLockWaitTime)
		{
			int result = 0;

			Stopwatch timeoutWatch = Stopwatch.StartNew();
			long time1 = timeoutWatch.ElapsedMilliseconds;

			while (timeoutWatch.ElapsedMilliseconds < time1 + maxLockWaitTime)
			{
				try
				{
					result = cmd.ExecuteNonQuery();
					return result;
				}
				catch (SQLiteException e)
				{
					if (_log != null)
					{
						_log.Error(string.Format("SQLiteException : {0}", e.ToString())
							, LogUtilities.MethodName(this));
					}
					if (e.ResultCode == SQLiteErrorCode.Busy || e.ResultCode == SQLiteErrorCode.Locked)
					{
						Thread.Sleep(10);
					}
					else
					{
						throw;
					}
				}
			}
			if (_log != null)
			{
				_log.Error(string.Format("SQLite re-try time exceeds maximum timeout value: {0}"
					, maxLockWaitTime)
					, LogUtilities.MethodName(this));
			}
			throw new TimeoutException(string.Format("SQLite re-try time exceeds maximum timeout value: {0}", maxLockWaitTime));
		}

		/// <summary>
		/// Runs one statement with optional parameters through the retry loop and returns its
		/// affected row count. The connection is opened first and closed afterwards unless a
		/// transaction is pending, so this helper also closes a connection left open by an earlier
		/// read.
		/// </summary>
		private int ExecuteNonQuery(string cmdText, SQLiteParameter[] paramArray)
		{
			int _rowsAffected = 0;

			OpenConnection();
			using (SQLiteCommand cmd = _connection.CreateCommand())
			{
				cmd.CommandTimeout = CommandTimeoutSeconds;
				cmd.CommandText = cmdText;

				if (paramArray != null && paramArray.Length > 0)
				{
					cmd.Parameters.AddRange(paramArray);
				}

				_rowsAffected = ExecuteNonQueryWithMultiTry(cmd, _maxLockWaitTime);
			}

			// Close the connection if we aren't in the middle of a transaction
			if (_transaction == null)
			{
				CloseConnection();
			}

			return _rowsAffected;
		}

		/// <summary>
		/// Runs the statements in order on one reused command, giving each the parameter array at
		/// the same index. If the two lists differ in length, nothing runs and no error is raised.
		/// </summary>
		private void ExecuteNonQuery(List<String> cmdList, List<SQLiteParameter[]> paramsList)
		{
			int _rowsAffected = 0;
			if (cmdList.Count != paramsList.Count)
			{
				return;
			}

			OpenConnection();
			using (SQLiteCommand cmd = _connection.CreateCommand())
			{
				cmd.CommandTimeout = CommandTimeoutSeconds;
				for (int ix = 0; ix < cmdList.Count; ix++)
				{
					cmd.CommandText = cmdList[ix];

					if (paramsList[ix] != null && paramsList[ix].Length > 0)
					{
						cmd.Parameters.AddRange(paramsList[ix]);
					}

					_rowsAffected += ExecuteNonQueryWithMultiTry(cmd, _maxLockWaitTime);
				}
			}
			// Close the connection if we aren't in the middle of a transaction
			if (_transaction == null)
			{
				CloseConnection();
			}
		}

		/// <summary>
		/// Creates a table with an auto-assigned INTEGER PRIMARY KEY ID and three required text
		/// columns: IDKEY, NAME and VALUE. Inserts pass NULL for ID so SQLite assigns it, and a
		/// null text value fails the NOT NULL rule. Running it on an existing table raises an
		/// error, so it is called only when the file was just created.
		/// </summary>
		private void Create4ColumnTable(string tableName)
		{
			lock (s_connectionLock)
			{
				// Open Connection
				OpenConnection();

				// Build table
				string sql = string.Format(@"CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} TEXT NOT NULL, {3} TEXT NOT NULL, {4} TEXT NOT NULL);", tableName, ColumnName.Id, ColumnName.IdKey, ColumnName.Name, ColumnName.Value);
				ExecuteNonQuery(sql, null);

				// Close connection
				CloseConnection();
			}
		}



		/// <summary>
		/// Same as Create4ColumnTable without IDKEY, giving ID, NAME and VALUE.
		/// </summary>
		private void Create3ColumnTable(string tableName)
		{
			lock (s_connectionLock)
			{
				// Open Connection
				OpenConnection();

				// Build table
				string sql = string.Format(@"CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} TEXT NOT NULL, {3} TEXT NOT NULL);", tableName, ColumnName.Id, ColumnName.Name, ColumnName.Value);
				ExecuteNonQuery(sql, null);

				// Close connection
				CloseConnection();
			}
		}

		/// <summary>
		/// Creates a non-unique index over the listed columns, joined with commas in the given
		/// order.
		/// </summary>
		private void CreateNormalIndex4Table(string indexName, string tableName, string[] colArray)
		{
			lock (s_connectionLock)
			{
				// Open Connection
				OpenConnection();

				// Create the index on the given columns of the table
				string columns = string.Join(",", colArray);
				string sql = string.Format(@"CREATE INDEX {0} on {1} ({2});", indexName, tableName, columns);
				ExecuteNonQuery(sql, null);

				// Close connection
				CloseConnection();
			}
		}

		/// <summary>
		/// Appends a delete by NAME and then an insert to the two lists, adding the parameter
		/// arrays in the same order so each statement stays at the same index as its parameters,
		/// which ExecuteNonQuery relies on. For one key, each list gains two entries.
		/// </summary>
		private void PopulateList4NonConfigData(List<SQLiteParameter[]> paramsList, List<String> sqlList, string tableName, string key, string value)
		{
			// is it in the table already?
			string delSqlString = string.Format("DELETE FROM {0} WHERE NAME = @NAME", tableName);
			string insertSqlString = string.Format("INSERT INTO {0} VALUES(NULL, @NAME, @VALUE)", tableName);

			paramsList.Add(new SQLiteParameter[] { new SQLiteParameter("@NAME", key) });
			paramsList.Add(new SQLiteParameter[] { new SQLiteParameter("@NAME", key), new SQLiteParameter("@VALUE", value) });
			sqlList.Add(delSqlString);
			sqlList.Add(insertSqlString);
		}


		#region Misc
		/// <summary>
		/// Insert for a four-column table: NULL lets SQLite assign ID, and the other values fill
		/// IDKEY, NAME and VALUE by position.
		/// </summary>
		private static string GenerateTableInsertString(string tableName, string persistentId,
			string name, string value, out SQLiteParameter[] paramArray)
		{
			string cmdText = string.Format("INSERT INTO {0} VALUES(NULL, @PERSID, @NAME, @VALUE)",
				tableName);
			paramArray = new SQLiteParameter[]{
                    new SQLiteParameter("@PERSID", persistentId),
                    new SQLiteParameter("@NAME", name),
                    new SQLiteParameter("@VALUE", value)
                };
			return cmdText;
		}

		/// <summary>
		/// Insert for a three-column table, filling NAME and VALUE by position after an
		/// auto-assigned ID.
		/// </summary>
		private static string GenerateTableInsertString(string tableName,
			string name, string value, out SQLiteParameter[] paramArray)
		{
			string cmdText = string.Format("INSERT INTO {0} VALUES(NULL, @NAME, @VALUE)",
				tableName);
			paramArray = new SQLiteParameter[]{
                    new SQLiteParameter("@NAME", name),
                    new SQLiteParameter("@VALUE", value)
                };
			return cmdText;
		}
		#endregion
		#endregion

	}
}
