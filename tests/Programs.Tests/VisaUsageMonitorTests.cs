/*
 * Drives ConnectionExpert.VisaUsageMonitor.exe against the machine-wide DataAnalytics.db. A first
 * run creates the tables, the test inserts access rows, and a second run is checked for one InUse
 * log line per counted row and for emptied tables. Rows stamped after the run are kept, and a
 * missing database folder yields error lines and no InUse calls. The first two tests delete the
 * database in a finally block and the third puts back the folder it moved.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Tests.Shared;
using Xunit;

namespace Programs.Tests
{
    // The program reads <CommonApplicationData>/Keysight/Keysight IO Libraries/DataAnalytics.db (/usr/share under Mono).
    public class VisaUsageMonitorTests
    {
        private static readonly string DbDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "Keysight IO Libraries");
        private static readonly string Db = Path.Combine(DbDir, "DataAnalytics.db");

        private static string Run()
        {
            string output;
            Assert.Equal(0, ProgramRunner.Run(ProgramRunner.Exe("ConnectionExpert.VisaUsageMonitor", "ConnectionExpert.VisaUsageMonitor.exe"), null, out output));
            // This end line is expected from every run, including the one in the missing-folder
            // test.
            Assert.Contains("ConnectionExpert.VisaUsageMonitor.exe ends.", output);
            return output;
        }

        private static int Lines(string output, string text)
        {
            // Counts lines rather than occurrences, so each logged call counts once.
            return output.Split('\n').Count(line => line.Contains(text));
        }

        private static void RemoveEmpty(string dir)
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }

        private static long Count(string table)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "SELECT COUNT(*) FROM " + table;
                return (long)command.ExecuteScalar();
            }
        }

        private static void DeleteDatabase()
        {
            // Pooled connections from Count and CreateDatabaseWith can keep the file open;
            // clearing the pools releases them before the delete.
            SQLiteConnection.ClearAllPools();
            File.Delete(Db);
            // The deepest folder goes first, and each only if it is empty, so folders holding
            // other files are left alone.
            RemoveEmpty(DbDir);
            RemoveEmpty(Path.GetDirectoryName(DbDir));
        }

        /// Runs the program once so that it creates the database with its tables, then adds the rows, each given as
        /// "table|process|time".
        private static void CreateDatabaseWith(params string[] rows)
        {
            Directory.CreateDirectory(DbDir);
            File.Delete(Db);
            // The run on an empty folder makes the program create the database file with its
            // tables, which the inserts below need.
            Run();
            using (var connection = new SQLiteConnection("Data Source=" + Db))
            {
                connection.Open();
                foreach (var row in rows)
                {
                    var parts = row.Split('|');
                    using (var command = connection.CreateCommand())
                    {
                        // Example: "VISANETAccess|b.exe|2020-01-03 10:00:00" inserts ProcessName
                        // b.exe and AccessTime 2020-01-03 10:00:00 into VISANETAccess; only the
                        // two values are bound as parameters.
                        command.CommandText = "INSERT INTO " + parts[0] + "(ProcessName, AccessTime) VALUES (@name, @time)";
                        command.Parameters.AddWithValue("@name", parts[1]);
                        command.Parameters.AddWithValue("@time", parts[2]);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        [Fact]
        public void EmptiesEachTableAndLogsOneInUseLinePerRow()
        {
            try
            {
                CreateDatabaseWith("VISACOMAccess|a.exe|2020-01-01 10:00:00", "VISANETAccess|b.exe|2020-01-02 10:00:00",
                    "VISANETAccess|b.exe|2020-01-03 10:00:00", "VISACAccess|b.exe|2020-01-02 10:00:00", "VISACAccess|c.exe|2020-01-04 10:00:00");

                string output = Run();
                Assert.Equal(1, Lines(output, "Call DataAnalytics_VISACOMInUse()."));
                // Both VISANET rows are b.exe on different days, and each one gives its own line.
                Assert.Equal(2, Lines(output, "Call DataAnalytics_VISANETInUse()."));
                // the VISAC row that a VISANET row repeats is not counted
                Assert.Equal(1, Lines(output, "Call DataAnalytics_VISACInUse()."));

                foreach (var table in new[] { "VISACAccess", "VISACOMAccess", "VISANETAccess" })
                    Assert.Equal(0L, Count(table));
            }
            finally
            {
                DeleteDatabase();
            }
        }

        /// A row stamped after the run's end (written while it runs) is neither counted nor deleted.
        [Fact]
        public void KeepsTheRowsAfterTheEndOfTheRun()
        {
            try
            {
                // The second time is one hour ahead of the clock, so it falls after the run's end.
                CreateDatabaseWith("VISACAccess|c.exe|2020-01-02 10:00:00", "VISACAccess|c.exe|" + DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));

                Assert.Equal(1, Lines(Run(), "Call DataAnalytics_VISACInUse()."));

                // Only the earlier row is deleted.
                Assert.Equal(1L, Count("VISACAccess"));
            }
            finally
            {
                DeleteDatabase();
            }
        }

        [Fact]
        public void LogsErrorsWhenTheDatabaseFolderIsMissing()
        {
            string aside = DbDir + ".aside-" + Guid.NewGuid().ToString("N");
            // The folder is moved aside only if it exists, under a unique name, and is put back in
            // the finally block.
            bool moved = Directory.Exists(DbDir);
            if (moved)
                Directory.Move(DbDir, aside);
            try
            {
                string output = Run();
                Assert.Contains("There is something wrong when creating tables.", output);
                Assert.Contains("unable to open database file", output);
                Assert.DoesNotContain("InUse", output);
                // The program reports the failure without creating the folder.
                Assert.False(Directory.Exists(DbDir));
            }
            finally
            {
                if (moved)
                    Directory.Move(aside, DbDir);
            }
        }
    }
}
