using System;
using System.IO;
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
        public void ConfigurationElementAndNonconfigValueRoundTripThroughSqlite()
        {
            var dbPath = Path.Combine(Path.GetTempPath(), "sf-tests-" + Guid.NewGuid().ToString("N") + ".db");
            var host = new TestHost();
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
                device.ParentId = "intf-1";
                var data = new ConfigureData();
                data.AddInterface(intfc.Key, intfc);
                data.AddDevice(device.Key, device);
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
                Assert.Equal("/data/x", readBack.GetDorbelioInfo("DataDir", string.Empty));
                Assert.Equal("LU,Name,Interface", readBack.GetTulipParam("ioloop"));
                Assert.Equal(FavoriteValue.AlwaysFavorite, readBack.GetInstrumentFavorite("KEY1"));

                host.Provider.GetPrimaryDataStore().DeleteConfigElement("dev-1");
                Assert.Null(host.Provider.GetPrimaryDataStore().GetConfigData().GetDevice("dev-1"));
            }
            finally
            {
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(dbPath), Path.GetFileName(dbPath) + "*"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
