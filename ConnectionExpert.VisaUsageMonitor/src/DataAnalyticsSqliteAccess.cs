/*
 * Reads and deletes time-stamped process access rows in a SQLite file that has one table per VISA
 * kind. Each table has an autoincrement ID, a process name and an access time. The constructor
 * runs Initialize, which creates the file and its tables when the file is missing or empty. Each
 * query opens the instance's single connection, runs, and closes it again inside a static lock, so
 * queries from different threads or instances in one process are serialized. Deletes are retried
 * up to three times; reads are not retried.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;

namespace ConnectionExpert.VisaUsageMonitor
{
    internal class DataAnalyticsSqliteAccess : IConnectivityUsageAccess
    {
        private const string VISACAccessTableName = "VISACAccess";
        private const string VISACOMAccessTableName = "VISACOMAccess";
        private const string VISANETAccessTableName = "VISANETAccess";
        private const string IdColumnName = "ID";
        private const string ProcessColumnName = "ProcessName";
        private const string TimeColumnName = "AccessTime";


        private string mDBPath = string.Empty;
        private string mDBConnectionString;
        /// <summary>
        /// One connection per instance, created by Initialize or lazily by OpenConnection and then
        /// reused; mConnectionIsOpen mirrors whether it is open so open and close can be requested
        /// repeatedly without error.
        /// </summary>
        private SQLiteConnection mConnection;
        private SQLiteTransaction mTransaction;
        private bool mConnectionIsOpen = false;

        /// <summary>
        /// Static, so it is shared by every instance; Monitor locks are reentrant, so Initialize
        /// locking into CreateVISAAccessTables and ExecuteNonQuery on the same thread does not
        /// deadlock.
        /// </summary>
        private static object sLockObj = new object();

		private ILogger mLogger;

		public DataAnalyticsSqliteAccess(string path, ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

			mLogger = logger;

			mDBPath = path;

			Initialize();
        }

        public List<ConnectivityUsageModel> GetConnectivityUsage(ConnectivityUsageType type, DateTime startTime, DateTime endTime)
        {
            List<ConnectivityUsageModel> usageModelList = new List<ConnectivityUsageModel>();

            // Equal or reversed bounds return an empty list, which makes Run skip that type.
            if (startTime >= endTime)
            {
                mLogger.LogError("Start time is equal to or greater than end time when get connectivity usage.");
                return usageModelList;
            }

            // Times are bound as text at whole-second precision; the zero-padded layout, with the
            // largest unit first, keeps string order equal to time order, and fractions are
            // dropped, e.g. 10:00:05.900 becomes 10:00:05.
            string timeFormat = "yyyy-MM-dd HH:mm:ss";
            string startTimeString = startTime.ToString(timeFormat);
            string endTimeString = endTime.ToString(timeFormat);

            string tableName = string.Empty;

            // An unrecognized enum value leaves the table name empty; the else branch below logs
            // it and returns an empty list.
            switch (type)
            {
                case ConnectivityUsageType.VISAC:
                    tableName = VISACAccessTableName;
                    break;
                case ConnectivityUsageType.VISACOM:
                    tableName = VISACOMAccessTableName;
                    break;
                case ConnectivityUsageType.VISANET:
                    tableName = VISANETAccessTableName;
                    break;
                default:
                    break;
            }

            if (string.IsNullOrEmpty(tableName) == false)
            {
                // Table and column names come from constants and only the two times are bound as
                // parameters; start is inclusive, end exclusive, and results are ascending by
                // time.
                string selectConnectivityUsageCmdString = string.Format("SELECT * FROM {0} WHERE {1} >= @startTime AND {2} < @endTime ORDER BY {3} asc;",
                                                                        tableName,
                                                                        TimeColumnName,
                                                                        TimeColumnName,
                                                                        TimeColumnName);

                SQLiteDataReader reader = null;
                try
                {
                    lock (sLockObj)
                    {
                        OpenConnection();
                        using (SQLiteCommand cmd = mConnection.CreateCommand())
                        {
                            cmd.CommandText = selectConnectivityUsageCmdString;
                            cmd.Parameters.AddWithValue("@startTime", startTimeString);
                            cmd.Parameters.AddWithValue("@endTime", endTimeString);
                            reader = cmd.ExecuteReader();
                        }

                        if (reader != null)
                        {
                            // The reader is disposed before CloseConnection runs below.
                            using (reader)
                            {
                                while (reader.Read())
                                {
                                    string processName = reader[ProcessColumnName].ToString();
                                    // A stored value that Convert cannot turn into a DateTime
                                    // throws here; the catch then returns the rows collected so
                                    // far.
                                    DateTime accessTime = Convert.ToDateTime(reader[TimeColumnName]);

                                    ConnectivityUsageModel usageModel = new ConnectivityUsageModel()
                                    {
                                        ProcessName = processName,
                                        AccessTime = accessTime,
                                    };
                                    usageModelList.Add(usageModel);
                                }
                            }
                        }

                        CloseConnection();
                    }
                }
                catch (Exception ex)
                {
					// Any failure is logged and the connection closed so the next call reopens it;
					// the caller gets whatever rows were added before the error, possibly none.
					mLogger.LogError(string.Format("There is something wrong when get connectivity uage data."));
					mLogger.LogInformation(ex.Message);
					CloseConnection();
                }
            }
            else
            {
                mLogger.LogError(string.Format("Don't find the table name"));
            }

            return usageModelList;
        }

        public int DeleteConnectivityUsage(ConnectivityUsageType type, DateTime startTime, DateTime endTime)
        {
            // Equal bounds are accepted here; Run produces them when its only record sits exactly
            // at startTime.
            if (startTime > endTime)
            {
                mLogger.LogError("Star time is equal to or greater than the end time in delete.");
                return 0;
            }

            string timeFormat = "yyyy-MM-dd HH:mm:ss";
            string startTimeString = startTime.ToString(timeFormat);
            string endTimeString = endTime.ToString(timeFormat);

            string tableName = string.Empty;
            switch (type)
            {
                case ConnectivityUsageType.VISAC:
                    tableName = VISACAccessTableName;
                    break;
                case ConnectivityUsageType.VISACOM:
                    tableName = VISACOMAccessTableName;
                    break;
                case ConnectivityUsageType.VISANET:
                    tableName = VISANETAccessTableName;
                    break;
                default:
                    break;
            }

            if (string.IsNullOrEmpty(tableName) == false)
            {
                // Both bounds are inclusive, unlike the select's exclusive end.
                string deleteConnectivityUsageCmdString = string.Format("DELETE FROM {0} WHERE {1} >= @startTime AND {2} <= @endTime;",
                                                                         tableName,
                                                                         TimeColumnName,
                                                                         TimeColumnName);
 
                // Up to three attempts; each failure waits one second and closes the connection
                // before retrying, and after the third failure 0 is returned, the same as a delete
                // that matched nothing.
                for (int i = 0; i < 3; i++)
                {
                    int deleteCount = 0;
                    try
                    {
                        deleteCount = this.ExecuteNonQuery(deleteConnectivityUsageCmdString, new SQLiteParameter[] { new SQLiteParameter("@startTime", startTimeString), new SQLiteParameter("@endTime", endTimeString) });
                        // ExecuteNonQuery returns the number of rows the DELETE removed.
                        return deleteCount;
                    }
                    catch (Exception ex)
                    {
						mLogger.LogError(string.Format("There is something wrong when delete connectivity uage data."));
                        mLogger.LogInformation(ex.Message);

                        Thread.Sleep(1000);
						CloseConnection();
                    }

                }
            }
            else
            {
                mLogger.LogError(string.Format("Don't find the table name"));
            }

            return 0;
        }

        /// <summary>
        /// Builds the connection string and creates the database only when the file is missing or
        /// zero-length; an existing non-empty file is used as it is.
        /// </summary>
        private void Initialize()
        {
            lock (sLockObj)
            {
                bool create = false;

                // Pooling=true lets the frequent open and close cycles reuse pooled connections.
                mDBConnectionString = string.Format("Pooling=true;Version=3;Data Source={0};", mDBPath);


				FileInfo dbFile = new FileInfo(mDBPath);
				if (!dbFile.Exists) //create database if it doesn't exist
				{
					create = true;
				}
                else if (dbFile.Length == 0)
                {
                    // A zero-length file is deleted and then treated the same as a missing one, so
                    // the tables get created.
                    create = true;
                    dbFile.Delete();
                }


                if (create)
                {
                    // SQLite creates the file on the first Open, which happens inside
                    // CreateVISAAccessTables.
                    mConnection = new SQLiteConnection(mDBConnectionString);
                    if (mConnection == null)
                    {
						mLogger.LogError(mDBPath + " could not be created.");
						return;
                    }
                    else
                    {
                        CreateVISAAccessTables();
                    }

                }

            }
        }

        /// <summary>
        /// Creates the connection on first use when Initialize did not, and opens it only if the
        /// flag says it is closed; callers are expected to call CloseConnection afterwards.
        /// </summary>
        private void OpenConnection()
        {
			if (mConnection == null)
			{
				mConnection = new SQLiteConnection(mDBConnectionString);
				if (mConnection == null)
				{
					mLogger.LogError("DB connection could not be created.");
				}
			}

            if (!mConnectionIsOpen)
            {
                mConnection.Open();
                mConnectionIsOpen = true;
            }
        }

        /// <summary>
        /// Closes only when the flag says open, so calling it twice, as the normal path and a catch
        /// may do, does nothing the second time.
        /// </summary>
        private void CloseConnection()
        {
            if (mConnectionIsOpen)
            {
                mConnection.Close();
                mConnectionIsOpen = false;
            }
        }

        /// <summary>
        /// CREATE TABLE has no IF NOT EXISTS, so this runs only from Initialize on a new file; if
        /// one table fails, the error is logged and the tables after it are not created.
        /// </summary>
        private void CreateVISAAccessTables()
        {
            lock (sLockObj)
            {
                try
                {
                    OpenConnection();

                    string[] tableNames = new string[] { VISACAccessTableName, VISACOMAccessTableName, VISANETAccessTableName };
                    foreach (var tableName in tableNames)
                    {
                        string createTableCmdString =
                            string.Format
                            ("CREATE TABLE {0}({1} INTEGER PRIMARY KEY AUTOINCREMENT, {2} TEXT, {3} DATETIME);",
                             tableName,
                             IdColumnName,
                             ProcessColumnName,
                             TimeColumnName);

                        // ExecuteNonQuery closes the connection after each statement, so the next
                        // iteration opens it again.
                        this.ExecuteNonQuery(createTableCmdString, null);
                    }

                    CloseConnection();
                }
                catch (Exception ex)
                {
					mLogger.LogError(string.Format("There is something wrong when creating tables."));
					mLogger.LogInformation(ex.Message);
					CloseConnection();
                }
            }
        }

        private void BeginTransaction()
        {
            OpenConnection();

            if (mConnectionIsOpen)
            {
                mTransaction = mConnection.BeginTransaction();
            }
        }

        private void CommitTransaction()
        {
            if (mTransaction != null)
            {
                mTransaction.Commit();
                mTransaction = null;
            }

            CloseConnection();
        }

        /// <summary>
        /// Opens, runs one statement and closes under the lock, returning the affected row count;
        /// an exception skips the close and propagates, leaving the caller's catch to close the
        /// connection.
        /// </summary>
        private int ExecuteNonQuery(string cmdText, SQLiteParameter[] paramArray)
        {
            int rowCount = 0;
            lock (sLockObj)
            {
                OpenConnection();

                using (SQLiteCommand cmd = mConnection.CreateCommand())
                {
                    cmd.CommandText = cmdText;

                    // A null or empty array runs the command without parameters, as table creation
                    // does.
                    if (paramArray != null && paramArray.Length != 0)
                    {
                        cmd.Parameters.AddRange(paramArray);
                    }

                    rowCount = cmd.ExecuteNonQuery();
                }

                CloseConnection();
            }

            return rowCount;
        }
    }
}
