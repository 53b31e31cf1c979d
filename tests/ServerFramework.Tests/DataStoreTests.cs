/*
 * Tests the SQLite-backed stores. Initializing the nonconfig manager makes it the service resolved
 * as INonconfigDataStore. Configuration records and nonconfig values written through the
 * container's stores read back from a database file at a temporary path, and a deleted element is
 * gone afterwards. A write held off by another connection's exclusive lock for longer than the
 * store's timeout throws. The path is put in configuration before the component's services are
 * added, and every file whose name starts with it is deleted at the end.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using ConnectionExpert.Server.Components.DataStore;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Xunit;

namespace ServerFramework.Tests
{
    public class DataStoreTests
    {
        [Fact]
        public void InitializedNonconfigManagerRegistersTheNonconfigStore()
        {
            var host = new TestHost();
            // Built from the host's services, provider and logger factory; calling Initialize is
            // what makes the next resolution return this type.
            new NonconfigDataManagerSqlite(host.Services, host.Provider, host.Provider.GetService<ILoggerFactory>()).Initialize();
            Assert.IsType<NonconfigDataManagerSqlite>(host.Provider.GetService<INonconfigDataStore>());
        }

        [Fact]
        public void ConfigurationElementAndNonconfigValueRoundTripThroughSqlite()
        {
            // The "N" GUID format is 32 hex digits without hyphens, so each run gets its own
            // database file.
            var dbPath = Path.Combine(Path.GetTempPath(), "sf-tests-" + Guid.NewGuid().ToString("N") + ".db");
            var host = new TestHost();
            // Set before any store is resolved; the File.Exists check below shows the store writes
            // to this path.
            host.Configuration["DataStore.DataFilePath"] = dbPath;
            host.Services.TryRegisterTypeTransient<IRegistryAccessor, RegistryAccessor>();
            // The component's services only: its Configure imports into the server's own store (Server.Tests covers it).
            new DataStoreComponent().ConfigureServices(host.Services);
            try
            {
                var intfc = new InterfaceDataRecord("intf-1");
                intfc.AddProperty("AgentName", "IoAgentLoop");
                intfc.AddProperty("VisaName", "LOOP0");
                var device = new DeviceDataRecord("dev-1");
                device.AddProperty("VisaAddress", "LOOP0::5::INSTR");
                // The device points to the interface through its key, and the read-back checks
                // that the link survives.
                device.ParentId = "intf-1";
                var data = new ConfigureData();
                data.AddInterface(intfc.Key, intfc);
                data.AddDevice(device.Key, device);
                // Maps the configuration key "ioloop" to the agent name; GetConfigAgent reads it
                // back.
                data.AddConfigAgentMapping("ioloop", "IoAgentLoop");
                host.Provider.GetPrimaryDataStore().AddConfigData(data);

                var nonconfig = host.Provider.GetService<INonconfigDataStore>();
                var values = nonconfig.GetNonconfigData();
                values.AddDorbelioInfo("DataDir", "/data/x");
                values.AddTulipParam("ioloop", "LU,Name,Interface");
                values.AddInstrumentFavorite("KEY1", FavoriteValue.AlwaysFavorite);
                nonconfig.SaveNonconfigData(values);

                Assert.True(File.Exists(dbPath));
                var read = host.Provider.GetPrimaryDataStore().GetConfigData();
                Assert.Equal("LOOP0", read.GetInterface("intf-1").GetString("VisaName"));
                Assert.Equal("intf-1", read.GetDevice("dev-1").ParentId);
                Assert.Equal("IoAgentLoop", read.GetConfigAgent("ioloop"));

                var readBack = host.Provider.GetService<INonconfigDataStore>().GetNonconfigData();
                // string.Empty is the default GetDorbelioInfo returns when the key is missing.
                Assert.Equal("/data/x", readBack.GetDorbelioInfo("DataDir", string.Empty));
                Assert.Equal("LU,Name,Interface", readBack.GetTulipParam("ioloop"));
                Assert.Equal(FavoriteValue.AlwaysFavorite, readBack.GetInstrumentFavorite("KEY1"));

                host.Provider.GetPrimaryDataStore().DeleteConfigElement("dev-1");
                // After the delete, GetDevice on fresh data returns null.
                Assert.Null(host.Provider.GetPrimaryDataStore().GetConfigData().GetDevice("dev-1"));

                // A write that another connection's lock keeps out longer than the store waits fails, not silently.
                using (var other = new SQLiteConnection("Data Source=" + dbPath))
                {
                    other.Open();
                    using (var cmd = other.CreateCommand())
                    {
                        // BEGIN EXCLUSIVE takes SQLite's exclusive lock, so other connections can
                        // neither read nor write until it ends; disposing the connection releases
                        // it.
                        cmd.CommandText = "BEGIN EXCLUSIVE;";
                        cmd.ExecuteNonQuery();
                    }
                    var store = (SQLitePersistedDataAccess)host.Provider.GetService<IPersistedDataAccess>();
                    // With a one-second timeout the save gives up after about a second instead of
                    // waiting on the lock.
                    store.CommandTimeoutSeconds = 1;
                    // ThrowsAny accepts any exception type, including derived ones.
                    Assert.ThrowsAny<Exception>(() => store.SaveOrUpdateDorbelioInfo(new NameValueElement("DataDir", "/data/y")));
                }
            }
            finally
            {
                // Matching on the file-name prefix also removes SQLite's side files, such as the
                // -journal, -wal and -shm files named after the database.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(dbPath), Path.GetFileName(dbPath) + "*"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
