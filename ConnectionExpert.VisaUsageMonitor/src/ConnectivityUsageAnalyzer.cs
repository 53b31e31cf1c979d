/*
 * Reads the VISA COM, VISA.NET and VISA C access records logged between two times from a SQLite
 * database under the common application data folder. It deletes them and emits one in-use event
 * per record through the private DataAnalytics_* methods. Each type goes through the same steps in
 * a fixed order: read, delete, compare counts, report. The VISA C pass runs last and depends on
 * the VISA.NET list read just before it, dropping any VISA C record that matches one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ConnectionExpert.VisaUsageMonitor
{
	public class ConnectivityUsageAnalyzer
	{
		private ILogger mLogger;
        /// <summary>
        /// Built once in the constructor and used for every read and delete in Run.
        /// </summary>
        private DataAnalyticsSqliteAccess mDataAnalyticsSqliteAccess;

		public ConnectivityUsageAnalyzer(ILogger logger)
		{
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            mLogger = logger;

            // Despite its name, this variable holds the full path of the database file itself, not
            // a folder.
            string dataAnalyticsDbFileDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                        @"Keysight\Keysight IO Libraries\DataAnalytics.db");
            // Constructing the accessor creates the file and its three tables when the file is
            // missing or empty.
            mDataAnalyticsSqliteAccess = new DataAnalyticsSqliteAccess(dataAnalyticsDbFileDirectory, mLogger);
        }

        public void Run(DateTime startTime, DateTime endTime)
        {
            // Waiting for database ready.
            Thread.Sleep(50);

            // Rows come back sorted by access time, with start inclusive and end exclusive, so
            // LastOrDefault gives the latest record, or null when there are none.
            List<ConnectivityUsageModel> visacomUsageModelList = mDataAnalyticsSqliteAccess.GetConnectivityUsage(ConnectivityUsageType.VISACOM, startTime, endTime);
            ConnectivityUsageModel lastModel = visacomUsageModelList.LastOrDefault();

            if (lastModel != null)
            {
                // Deletes from startTime through the last record's time, both inclusive, so the
                // range covers the rows just read; e.g. rows at 10:00:01, 10:00:05 and 10:00:09
                // lead to a delete up to 10:00:09 that is expected to return 3.
                int count = mDataAnalyticsSqliteAccess.DeleteConnectivityUsage(ConnectivityUsageType.VISACOM, startTime, lastModel.AccessTime);
                // Events are reported only when the deleted count equals the read count; on a
                // mismatch, or when the delete gave up and returned 0, nothing is reported for
                // this type.
                if (visacomUsageModelList.Count == count)
                {
                    foreach (ConnectivityUsageModel usageModel in visacomUsageModelList)
                    {
                        // One in-use call per record; the record itself is not passed.
                        DataAnalytics_VISACOMInUse();
                    }
                }
            }

            List<ConnectivityUsageModel> visanetUsageModelList = mDataAnalyticsSqliteAccess.GetConnectivityUsage(ConnectivityUsageType.VISANET, startTime, endTime);
            lastModel = visanetUsageModelList.LastOrDefault();
            if (lastModel != null)
            {
                int count = mDataAnalyticsSqliteAccess.DeleteConnectivityUsage(ConnectivityUsageType.VISANET, startTime, lastModel.AccessTime);
                if (visanetUsageModelList.Count == count)
                {
                    foreach (ConnectivityUsageModel usageModel in visanetUsageModelList)
                    {
                        DataAnalytics_VISANETInUse();
                    }
                }
            }

            List<ConnectivityUsageModel> visacUsageModelList = mDataAnalyticsSqliteAccess.GetConnectivityUsage(ConnectivityUsageType.VISAC, startTime, endTime);
            lastModel = visacUsageModelList.LastOrDefault();
            if (lastModel != null)
            {
                // Unlike the other two passes, this delete runs through endTime rather than the
                // last record's time.
                int count = mDataAnalyticsSqliteAccess.DeleteConnectivityUsage(ConnectivityUsageType.VISAC, startTime, endTime);
                if (visacUsageModelList.Count == count)
                {
                    // Removes every VISA C record whose process name and access time both equal
                    // those of a VISA.NET record read above; e.g. a VISA.NET row (app.exe,
                    // 10:00:05) drops the VISA C row with the same pair. The VISA.NET list is used
                    // whether or not its own pass reported anything.
                    foreach (ConnectivityUsageModel usageModel in visanetUsageModelList)
                    {
                        visacUsageModelList.RemoveAll(x => x.ProcessName == usageModel.ProcessName && x.AccessTime == usageModel.AccessTime);
                    }

                    foreach (ConnectivityUsageModel usageModel in visacUsageModelList)
                    {
                        DataAnalytics_VISACInUse();
                    }
                }
            }
        }

        /// <summary>
        /// Each report helper waits 50 ms and writes one log line, so run time grows by 50 ms per
        /// reported record; e.g. 200 records add about 10 s.
        /// </summary>
        private void DataAnalytics_VISACOMInUse()
        {
            Thread.Sleep(50);
            mLogger.LogInformation("Call DataAnalytics_VISACOMInUse().");
        }

        private void DataAnalytics_VISANETInUse()
        {
            Thread.Sleep(50);
            mLogger.LogInformation("Call DataAnalytics_VISANETInUse().");
        }

        private void DataAnalytics_VISACInUse()
        {
            Thread.Sleep(50);
            mLogger.LogInformation("Call DataAnalytics_VISACInUse().");
        }
    }
}
