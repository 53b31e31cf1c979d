/*
 * Reads and deletes records in RemotePxi.db, the SQLite database under CommonApplicationData. Each
 * table row is one property of a record: rows that share an IdKey are grouped into a single
 * DataAccessElement. The constructor opens one WAL-mode, pooled connection, but only if the
 * database file exists, and that connection normally stays open for the life of the object. The
 * public methods catch and log every exception, so callers get an empty list or nothing back
 * instead of an error. Writes are retried while SQLite reports the database as busy or locked.
 * Dispose closes the connection and clears the connection pools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Connectivity.Common;

using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI.Chassis
{
    public class SQLitePersistedDataAccess : IDisposable
    {
        private static int m_commandTimeoutSeconds_default = 30;
        private string m_dbFilePath = String.Empty;
        private int m_commandTimeoutSeconds = m_commandTimeoutSeconds_default;
        private SQLiteConnection m_connection;
        private bool m_connectionIsOpen = false;
        private SQLiteTransaction m_transaction;
        private ILogger m_logger;
        /// <summary>
        /// Total time, in milliseconds, that ExecuteNonQueryWithMultiTry keeps retrying a busy or
        /// locked write before it gives up and returns 0.
        /// </summary>
        private int m_maxLockWaitTime = 5000;
        /// <summary>
        /// CloseConnection does nothing while this is true, and only Dispose sets it to false, so
        /// the connection lives as long as the object.
        /// </summary>
        private bool m_leaveConnectionOpen = true;  // we need to hold DB open or else RemotePxi.db file cannot not be deleted even if no SQLitePersistedDataAccess object holds a connection to it. Setting to true will create another -shm */-wal file if the client does not close it. setting it to false will allow DB file to be deleted.
        private string m_dbConnectionString = String.Empty;

        public SQLitePersistedDataAccess(ILogger eventLog)
        {
            this.m_logger = eventLog;
            //initialize connection object

            m_dbConnectionString = "Pooling=true;" + "Journal Mode=WAL;" + ("Data Source=");
            if (this.m_connection == null)
            {
                this.m_dbFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\RemotePxi.db");
                // With no database file, no connection is made. GetDataElements then returns an
                // empty list, because m_connectionIsOpen stays false.
                if (File.Exists(m_dbFilePath))
                {
                    // The finished string is "Pooling=true;Journal Mode=WAL;Data Source=" followed
                    // by the full database path.
                    m_dbConnectionString += m_dbFilePath;
                    m_connection = new SQLiteConnection(m_dbConnectionString);

                    if (m_connection == null)
                    {
                        m_logger.LogError("Failed to establish SQLite connection to " + m_dbFilePath);
                        return;
                    }
                    else
                    {
                        OpenConnection();
                    }
                }
            }
        }

        /// <summary>
        /// m_leaveConnectionOpen is cleared first because otherwise CloseConnection would skip the
        /// close. Forcing finalizers and clearing all pools then drops the pooled connections that
        /// Pooling=true keeps behind a closed connection.
        /// </summary>
        public void Dispose()
        {
            if (m_connection != null)
            {
                m_leaveConnectionOpen = false;
                CloseConnection();         // Closing connection when Driver is being destroyed.
                m_connection.Dispose();
                m_connection = null;
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>
        /// The list is replaced only when the query succeeds. On any exception the empty list
        /// created above is returned.
        /// </summary>
        public List<DataAccessElement> GetDataElements(string tableName)
        {
            var dataAccessElements = new List<DataAccessElement>();

            try
            {
                dataAccessElements = GetDataAccessElements(tableName);
            }
            catch (Exception e)
            {
                m_logger.LogError("Querying data from table - " + tableName + " failed with exception. Exception message - " + e.Message);
            }

            return dataAccessElements;
        }

        /// <summary>
        /// Failures are only logged. ChassisDelete counts an element as deleted once this call
        /// returns, whether or not a row was removed.
        /// </summary>
        public void DeleteDataElement(DataAccessElement dataAccessElement, string tableName)
        {
            try
            {
                DeleteDataAccessElement(dataAccessElement, tableName);
            }
            catch (Exception e)
            {
                m_logger.LogError("Exception raised when trying to delete data elements from table --- " + tableName + ", id_key = " + dataAccessElement.Key + ", exception message --- " + e.Message);
            }
        }

        public int CommandTimeoutSeconds
        {
            get { return m_commandTimeoutSeconds; }
            set { m_commandTimeoutSeconds = value; }
        }

        public String DataBaseFileName
        {
            get
            {
                return m_dbFilePath;
            }
        }

        /// <summary>
        /// Runs the command text as it is, with no parameters. Errors are logged, not thrown.
        /// </summary>
        public void NonQuery(string cmdText)
        {
            try
            {
                ExecuteNonQuery(cmdText, null);
            }
            catch (Exception e)
            {
                m_logger.LogError("Exception raised when executing NonQuery(). Exception message --- " + e.Message);
            }
        }

        /// <summary>
        /// Can be called again safely: it acts only while the flag is false, and sets the flag only
        /// when the state really is Open. A failed open is logged and leaves the flag false, so the
        /// next call tries again.
        /// </summary>
        private void OpenConnection()
        {
            if (!m_connectionIsOpen && m_connection != null)
            {
                try
                {
                    m_connection.Open();
                    m_logger.LogInformation("SQLite connection state is (connection to RemotePxi.db): " + m_connection.State);
                    if (m_connection.State == ConnectionState.Open)
                    {
                        m_connectionIsOpen = true;
                    }
                }
                catch (Exception e)
                {
                    m_logger.LogError("Exception raised when trying to open SQLite db connection to " + m_dbConnectionString + ". Exception message - " + e.Message);
                }
            }
        }

        /// <summary>
        /// Acts only after Dispose has cleared m_leaveConnectionOpen. Every other call leaves the
        /// connection open.
        /// </summary>
        private void CloseConnection()
        {
            if (!m_leaveConnectionOpen && m_connectionIsOpen)
            {
                m_connection.Close();
                m_connectionIsOpen = false;
            }
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so a"b becomes "a""b".
        /// A null name gives "".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Each row adds one property to the element for its IdKey, and keys are compared ignoring
        /// case. A row named RecordType sets Type instead. For example, rows (1, RecordType, X) and
        /// (1, PCIBusOfLink, 23) give one element with key "1", Type X and Properties
        /// {PCIBusOfLink: 23}.
        /// </summary>
        private List<DataAccessElement> GetDataAccessElements(string tableName)
        {
            var dict = new Dictionary<string, DataAccessElement>(StringComparer.OrdinalIgnoreCase);
            var dataAccessElements = new List<DataAccessElement>();

            var cmd = string.Format("SELECT * FROM {0};", QuoteIdentifier(tableName));

            OpenConnection();

            // If the connection could not be opened, an empty list comes back and no exception is
            // raised.
            if (m_connectionIsOpen && m_connection != null)
            {
                using (SQLiteCommand sqlCommand = m_connection.CreateCommand())
                {
                    sqlCommand.CommandTimeout = CommandTimeoutSeconds;
                    sqlCommand.CommandText = cmd;

                    using (SQLiteDataReader sqlReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlReader != null)
                        {
                            while (sqlReader.Read())
                            {
                                var idKey = sqlReader[ColumnName.IdKey].ToString();
                                var name = sqlReader[ColumnName.Name].ToString();
                                var value = sqlReader[ColumnName.Value].ToString();

                                DataAccessElement dataAccessElement;
                                if (!dict.ContainsKey(idKey))
                                {
                                    var newDataAccessElement = new DataAccessElement(idKey);
                                    dict.Add(idKey, newDataAccessElement);
                                }

                                dataAccessElement = dict[idKey];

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

                dataAccessElements = dict.Values.ToList();
            }

            return dataAccessElements;
        }

        private int DeleteDataAccessElement(DataAccessElement dataAccessElement, string tableName)
        {
            // The table name is quoted, and the key value is passed as a parameter, not placed in
            // the text.
            var cmd = String.Format("DELETE FROM {0} WHERE {1} = @VALUE",
                        QuoteIdentifier(tableName), ColumnName.IdKey);

            var param = new SQLiteParameter("@VALUE", dataAccessElement.Key);
            var paramArray = new SQLiteParameter[1] { param };

            //below handles deletion of pxi chassis from the database.
            if (tableName == TableName.UsbPxiChassis)
            {//replace occupied pci bus num with 0, so driver will not pick up this physical chassis.
                // Before the chassis record is deleted, its PCI bus table row is reset. This
                // happens only when PCIBusOfLink parses to a value from 0 to 299, and it runs as a
                // separate statement, not in a transaction with the delete.
                int pciBusId = -1;
                if (Int32.TryParse(dataAccessElement.Properties["PCIBusOfLink"], out pciBusId)
                    && (pciBusId >= 0 && pciBusId < 300))
                {
                    // Integer division puts ten bus numbers under one row name. For example, bus
                    // 23 gives name 2, and the UPDATE sets VALUE to 0 WHERE NAME = 2. Both values
                    // are integers, so they are written straight into the text.
                    int pciBusTblId = pciBusId / 10;
                    string valueOld = pciBusTblId.ToString();
                    string valueNew = "0";

                    string tableUpdateCmd = String.Format("UPDATE {0} SET VALUE = {1} WHERE NAME = {2};",
                        TableName.UsbPxiPciBus, valueNew, valueOld);

                    ExecuteNonQuery(tableUpdateCmd, null);
                }
            }

            return ExecuteNonQuery(cmd, paramArray);
        }

        /// <summary>
        /// Runs the command, retrying every 10 ms only on Busy or Locked. Any other SQLiteException
        /// is rethrown, and exceptions of other types pass through. When maxLockWaitTime runs out,
        /// it logs a warning and returns 0 rows affected.
        /// </summary>
        private int ExecuteNonQueryWithMultiTry(SQLiteCommand cmd, int maxLockWaitTime)
        {
            var returnValue = 0;

            // we cannot use GetTickCount64 since it return error 70 on Vista
            // The error indicates that there was insufficient disk space to complete the operation.
            var stw = Stopwatch.StartNew();

            var ts = stw.ElapsedMilliseconds;
            while (stw.ElapsedMilliseconds < ts + maxLockWaitTime)
            {
                try
                {
                    returnValue = cmd.ExecuteNonQuery();
                    return returnValue;
                }
                catch (SQLiteException e)
                {
                    m_logger.LogError("Exception raised when executing ExecuteNonQueryWithMultiTry(). Exception message --- " + e.Message);

                    if (e.ResultCode == SQLiteErrorCode.Busy || e.ResultCode == SQLiteErrorCode.Locked)
                    {
                        Thread.Sleep(10);  // sleep 10 ms
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            m_logger.LogWarning("Executing ExecuteNonQueryWithMultiTry() times out.");
            return returnValue;
        }

        /// <summary>
        /// Opens the connection if needed, then runs one command with retries. The close after it
        /// is tried only when m_transaction is null, and it still does nothing unless Dispose has
        /// run.
        /// </summary>
        private int ExecuteNonQuery(string cmdText, SQLiteParameter[] paramArray)
        {
            int returnValue = 0;

            OpenConnection();

            using (SQLiteCommand sqlCommand = m_connection.CreateCommand())
            {
                sqlCommand.CommandTimeout = CommandTimeoutSeconds;
                sqlCommand.CommandText = cmdText;
                if (paramArray != null && paramArray.Length > 0)
                {
                    sqlCommand.Parameters.AddRange(paramArray);
                }

                //
                // HACK: The following is work-around due to "file is locked" error
                //
                returnValue = ExecuteNonQueryWithMultiTry(sqlCommand, m_maxLockWaitTime);
            }
            if (m_transaction == null)
            {
                CloseConnection();
            }
            return returnValue;
        }

        /// <summary>
        /// Runs the commands in order on one SQLiteCommand, each with the same retry. If the two
        /// lists differ in length, it returns without running anything.
        /// </summary>
        private void ExecuteNonQuery(List<string> cmdList, List<SQLiteParameter[]> paramsList)
        {
            int returnValue = 0;
            if (cmdList.Count != paramsList.Count)
            {
                return; // error: badly formed input params
            }

            OpenConnection();

            using (SQLiteCommand sqlCommand = m_connection.CreateCommand())
            {
                sqlCommand.CommandTimeout = CommandTimeoutSeconds;
                for (int i = 0; i < cmdList.Count; ++i)
                {
                    sqlCommand.CommandText = cmdList[i];
                    if (paramsList[i] != null && paramsList[i].Length > 0)
                    {
                        sqlCommand.Parameters.AddRange(paramsList[i]);
                    }
                    //
                    // HACK: The following is work-around due to "file is locked" error
                    //
                    returnValue += ExecuteNonQueryWithMultiTry(sqlCommand, m_maxLockWaitTime);
                }
            }
            if (m_transaction == null)
            {
                CloseConnection();
            }
        }

    }
}
