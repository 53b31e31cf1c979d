/*
 * Runs KtPxiEnumServer.exe and KtPxiDeviceInfo.exe, each over a freshly seeded Mono registry
 * listing three peripheral modules whose driver is libpxisa.so beside the program. It then checks
 * the XML file each program writes to the PXI data folder. The enum server should report one
 * device per module address for the models whose Version is 0x10000 or above. The device info
 * program should report only the modules under the Keysight Technologies key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Tests.Shared;
using Xunit;

namespace Pxi.Tests
{
    // KtPxiEnumServer and KtPxiDeviceInfo started as their users start them, over a seeded Mono registry (the PXISA services tree) and the
    // PXISA driver / ktModInst stand-ins. Both write under CommonApplicationData, which is /usr/share under Mono.
    public class PxiProgramsTests
    {
        private static readonly string PxiDataDir = Path.Combine("/usr/share", "Keysight", "Keysight IO Libraries", "PXI");

        // Writes one registry key of Mono's file-backed registry (key directories are lower case).
        private static void SeedKey(string registry, string key, params (string Name, object Value)[] values)
        {
            // Example: registry root R and key SOFTWARE\PXISA\Services\Peripheral Modules\Acme
            // Instruments\PX100 give R/LocalMachine/software/pxisa/services/peripheral
            // modules/acme instruments/px100.
            string dir = Path.Combine(new[] { registry, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            // Int values are written with type int and all others with type string, so Version and
            // the PCI ids are stored as numbers and the rest as text.
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values.Select(v =>
                $"<value name=\"{v.Name}\" type=\"{(v.Value is int ? "int" : "string")}\">{SecurityElement.Escape(v.Value.ToString())}</value>")) + "</values>");
        }

        private static string SeedRegistry(string driver)
        {
            // Each run gets its own temp registry, so the two tests share no registry state.
            string registry = ProgramRunner.TempDir();
            const string modules = @"SOFTWARE\PXISA\Services\Peripheral Modules\";
            SeedKey(registry, modules + @"Keysight Technologies\M9999A", ("Version", 0x10003), ("Library", driver),
                ("StandInModules", "PXI0::5::0::0::INSTR,3,4,4,2,1;PXI0::6::0::0::INSTR,5,8,4"), ("PciVendorId", 0x15BC), ("PciModelCode", 0x9099),
                ("StandInBars", "1:0xf0000000:65536"));
            // Another vendor's module whose driver is registered, and a model with a driver older than v1.0 (skipped).
            SeedKey(registry, modules + @"Acme Instruments\PX100", ("Version", 0x10000), ("Library", driver), ("StandInModules", "PXI1::7::0::0::INSTR,7,4,2"));
            // Its address, PXI1::8::0::0::INSTR, must not appear in the enum server's output.
            SeedKey(registry, modules + @"Acme Instruments\PX050", ("Version", 0x0FFFF), ("Library", driver), ("StandInModules", "PXI1::8::0::0::INSTR,8,1,1"));
            return registry;
        }

        private static XElement Run(string folder, string exe, string file)
        {
            string program = ProgramRunner.Exe(folder, exe);
            string registry = SeedRegistry(Path.Combine(Path.GetDirectoryName(program), "libpxisa.so"));
            // The old output file is removed first, so the load below cannot pass on a file left
            // by an earlier run.
            File.Delete(Path.Combine(PxiDataDir, file));
            string output;
            int rc = ProgramRunner.Run(program, new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = registry }, out output);
            // The program's output is the assertion message, so a failed run shows what it
            // printed.
            Assert.True(rc == 0, output);
            return XDocument.Load(Path.Combine(PxiDataDir, file)).Root;
        }

        [Fact]
        public void EnumServerWritesOneDevicePerPeripheralModule()
        {
            XElement root = Run("KtPxiEnumServer", "KtPxiEnumServer.exe", "pxieInfo.xml");

            var devices = root.Elements("Device").ToList();
            // PX050's entry is absent, and ordering the addresses makes the check independent of
            // the order they were written in.
            Assert.Equal(new[] { "PXI0::5::0::0::INSTR", "PXI0::6::0::0::INSTR", "PXI1::7::0::0::INSTR" },
                devices.Select(d => (string)d.Attribute("AddressInfo")).OrderBy(a => a));
            XElement first = devices.Single(d => (string)d.Attribute("AddressInfo") == "PXI0::5::0::0::INSTR");
            Assert.Equal("m9999a", (string)first.Attribute("Model"));
            Assert.Equal("5", (string)first.Attribute("Bus"));
            Assert.Equal("3", (string)first.Attribute("SlotNum"));
            // Driver v1.3: two occupied slots with offset 1 from slot 3.
            Assert.Equal("2,3", (string)first.Attribute("OccupiedSlotList"));
            // Driver v1.0 is not asked for occupied slots: the module takes its own slot only.
            XElement other = devices.Single(d => (string)d.Attribute("AddressInfo") == "PXI1::7::0::0::INSTR");
            Assert.Equal("7", (string)other.Attribute("OccupiedSlotList"));
            Assert.Equal("2", (string)other.Attribute("RealLinkWidth"));
        }

        [Fact]
        public void DeviceInfoListsTheVendorsModularInstruments()
        {
            XElement root = Run("KtPxiDeviceInfo", "KtPxiDeviceInfo.exe", "deviceInfo.xml");

            var devices = root.Elements("Device").ToList();
            // Only the two M9999A entries of the Keysight Technologies key appear; the Acme
            // Instruments modules are left out.
            Assert.Equal(new[] { "5", "6" }, devices.Select(d => (string)d.Attribute("Bus")).OrderBy(b => b));
            XElement first = devices.Single(d => (string)d.Attribute("Bus") == "5");
            // 5564 is the seeded PciVendorId 0x15BC in decimal.
            Assert.Equal("5564", (string)first.Attribute("VendorID"));
            Assert.Equal("3", (string)first.Attribute("SlotNum"));
            // The size matches the last field of the seeded StandInBars value, 1:0xf0000000:65536.
            Assert.Equal("65536", (string)first.Element("Resources").Element("Resoure").Attribute("Size"));
        }
    }
}
