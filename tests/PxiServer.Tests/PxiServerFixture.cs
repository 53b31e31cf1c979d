using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Newtonsoft.Json;
using Tests.Shared;
using Xunit;

namespace PxiServer.Tests
{
    // One server over one PXI chassis (number 1, three trigger buses, two modules) as the PXI resource manager would
    // report it: %windir%\ktPxiCfg.ini (windir is a temp folder for the server process) and the chassis number file
    // ChassisNumberInfo.xml in the machine's data folder. The PXISA services tree names the trigger-manager stand-in
    // (libpxisa.so) for the chassis and one installed resource manager; the USB chassis driver key names its stand-in
    // (libingio.so) and one attached USB chassis whose firmware is not up to date. Files the server writes in machine-wide folders
    // (chassis number file, persistent trigger file, PXISA configuration.ini) are put back as they were at the end.
    public sealed class PxiServerFixture : IDisposable
    {
        public const string Vendor = "Keysight Technologies", Model = "M9019A", SerialNumber = "MY00PXI19";
        public const string ResourceManager = "Keysight PXI Resource Manager";
        public const string UsbChassisId = "USB-MY57001234";
        public static readonly string PxiDataDir = Path.Combine("/usr/share", "Keysight", "Keysight IO Libraries", "PXI");
        public static readonly string ChassisFile = Path.Combine(PxiDataDir, "ChassisNumberInfo.xml");
        private static readonly string PxisaConfigFile = Path.Combine("/usr/share", "PXISA", "configuration.ini");
        private readonly Dictionary<string, byte[]> mSaved = new Dictionary<string, byte[]>();
        private readonly bool mPxisaDirExisted = Directory.Exists(Path.GetDirectoryName(PxisaConfigFile)), mPxiDirExisted = Directory.Exists(PxiDataDir);

        public PxiServerFixture()
        {
            foreach (var file in new[] { ChassisFile, Path.Combine(PxiDataDir, "staticPxiTrigData.xml"), PxisaConfigFile })
                mSaved[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
            WinDir = Path.Combine(Path.GetTempPath(), "pxi-windir-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WinDir);
            ReportChassis(1);
            SeedChassisFile();

            var components = Path.Combine(RepoRoot(), "ConnectionExpert.Server.Host", "bin", "Debug", "ServerComponents");
            Server = ServerRunner.Start(registry =>
            {
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion", ("_UseRegistryForPersistedData", 1));
                ServerRunner.SeedKey(registry, @"SOFTWARE\PXISA\Services\Trigger Managers\" + Vendor + @"\" + Model, ("Library", Path.Combine(components, "libpxisa.so")));
                ServerRunner.SeedKey(registry, @"SOFTWARE\PXISA\Services\Resource Managers\" + ResourceManager, ("Version", 0x10000));
                ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\RemotePxi\USBPxi\CurrentVersion", ("IngotLibraryPath", Path.Combine(components, "libingio.so")),
                    ("StandInChassis", UsbChassisId + ",MY57001234," + Vendor + ",M9010A,0x2A8D,0x1C01,0"));
            }, new Dictionary<string, string> { ["windir"] = WinDir });
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Client.Initialize();
        }

        public ServerRunner Server { get; }

        public KingfisherCommunicationClient Client { get; }

        public string WinDir { get; }

        /// <summary>Writes %windir%\ktPxiCfg.ini as the resource manager reports the chassis under the given number. The file
        /// is replaced whole, as the resource manager writes it under its global mutex: the server never reads half of it.</summary>
        public void ReportChassis(int number)
        {
            string file = Path.Combine(WinDir, "ktPxiCfg.ini"), next = file + ".new";
            File.WriteAllLines(next, new[]
            {
                "[Global]", "ChassisCount=1", "",
                "[Chassis1]", "ChassisNumber=" + number, "ChassisType=1", "VendorString=" + Vendor, "ModelString=" + Model,
                "SerialNumber=" + SerialNumber, "InterfaceNumber=0", "SlotList=1,2,3,4,5,6,7,8,9", "TriggerBusList=1,2",
                "TriggerSlotList=1,2,3,4;5,6,7,8,9", "NumOfTrigLines=8", "PciBusSegmentList=1,2", "PciBusNumberList=3,9",
                "IsKeysightChassis=1", "Connected=1", "Deletable=1", "",
                "[PxiDevice0]", "BusNumber=5", "DevNumber=0", "FuncNumber=0", "InterfaceNumber=0", "ChassisNumber=" + number, "SlotNumber=3",
                "ManufName=Acme Instruments", "ModelName=PX100", "AddressInfo=PXI0::5-0.0::INSTR", "Visible=1", "",
                "[PxiDevice1]", "BusNumber=6", "DevNumber=0", "FuncNumber=0", "InterfaceNumber=0", "ChassisNumber=" + number, "SlotNumber=5",
                "ManufName=Acme Instruments", "ModelName=PX200", "AddressInfo=PXI0::6-0.0::INSTR", "Visible=1", ""
            });
            if (File.Exists(file))
                File.Replace(next, file, null);
            else
                File.Move(next, file);
        }

        /// <summary>The chassis number file as the resource manager keeps it: chassis 1 only.</summary>
        public static void SeedChassisFile()
        {
            Directory.CreateDirectory(PxiDataDir);
            File.WriteAllText(ChassisFile, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Chassis_Root>" +
                $"<Chassis Chassis_Num=\"1\" Vendor=\"{Vendor}\" Model=\"{Model}\" Serial_Num=\"{SerialNumber}\" PCI_Bus1=\"3\" TrigBusList=\"1,2\" NumOfTrigLines=\"8\" />" +
                "</Chassis_Root>");
        }

        /// <summary>Calls a route with a request model; the answer as T, or an exception with the route's error text.</summary>
        public T Call<T>(string method, object data = null, int timeout = 30000)
        {
            return Send(method, data, timeout).GetModel<T>();
        }

        public IResponseBody Send(string method, object data = null, int timeout = 30000)
        {
            return RouteCalls.Send(Client, method, data, timeout);
        }

        public string Snapshot()
        {
            return JsonConvert.SerializeObject(Send("ACE-ConfigurationSnapshot").GetMetadata());
        }

        public void Dispose()
        {
            Server.Dispose();
            foreach (var pair in mSaved)
            {
                if (pair.Value != null)
                    File.WriteAllBytes(pair.Key, pair.Value);
                else if (File.Exists(pair.Key))
                    File.Delete(pair.Key);
            }
            if (!mPxisaDirExisted && Directory.Exists(Path.GetDirectoryName(PxisaConfigFile)))
                Directory.Delete(Path.GetDirectoryName(PxisaConfigFile), true);
            if (!mPxiDirExisted && !Directory.EnumerateFileSystemEntries(PxiDataDir).Any())
                Directory.Delete(PxiDataDir);
            Directory.Delete(WinDir, true);
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir.Name == "tests" || !File.Exists(Path.Combine(dir.FullName, "Directory.Build.props")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
