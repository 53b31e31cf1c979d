using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Tests.Shared;
using Xunit;

namespace LocalBusComponents.Tests
{
    // One server over a registry that gives this machine two COM ports (COM4 with its own settings), a GPIB PCI card,
    // an NI-488.2 board, a USB/GPIB adapter, a GPIB-VXI command module at GPIB0,9, two FireWire VXI interfaces and one
    // USBTMC instrument with a VISA alias; ConnectionExpert.Client.Components.Communication's client calls the routes on this process's fabric node.
    public sealed class ServerFixture : IDisposable
    {
        public const string IoLibrariesKey = @"SOFTWARE\Keysight\IO Libraries\CurrentVersion";

        public ServerFixture()
        {
            Server = ServerRunner.Start(registry =>
            {
                // The configuration this server persists goes to this registry, not to the machine's database.
                SeedKey(registry, IoLibrariesKey, ("_UseRegistryForPersistedData", 1));
                SeedKey(registry, @"HARDWARE\DEVICEMAP\SERIALCOMM", (@"\Device\Serial2", "COM3"), (@"\Device\Serial3", "COM4"));
                SeedKey(registry, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports", ("COM4:", "19200,e,7,2,x,t"));
                SeedKey(registry, IoLibrariesKey + @"\GpibPciPnpInfo\card0", ("VendorID", 0x15BC), ("ProductID", 0x0350), ("SerialNumber", 4711));
                SeedKey(registry, IoLibrariesKey + @"\GpibNi488Info\board2", ("BoardNumber", 2), ("PrimaryAddress", 0), ("SystemController", 1));
                SeedKey(registry, IoLibrariesKey + @"\GpibUsbPnpInfo\MY0001", ("VendorID", 0x0957), ("ProductID", 0x0718), ("SerialNumber", "MY0001"));
                SeedKey(registry, IoLibrariesKey + @"\UsbDevicePnPInfo\MY4242", ("VendorID", "0x2A8D"), ("ProductID", "0x1301"), ("SerialNumber", "MY4242"), ("InterfaceNumber", "0"));
                SeedKey(registry, IoLibrariesKey + @"\GpibVxiInfo\module0", ("Interface", "GPIB0"), ("PrimaryAddress", 9));
                SeedKey(registry, IoLibrariesKey + @"\VxiFirewireInfo\intf0", ("BoardNumber", 0), ("CageIdLo", 0x1234), ("CageIdHi", 0x00A0));
                SeedKey(registry, IoLibrariesKey + @"\VxiFirewireInfo\intf1", ("BoardNumber", 1), ("CageIdLo", 0x1235), ("CageIdHi", 0x00A0));
                SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\VISADevices", ("usbdmm", "USB0::0x2A8D::0x1301::MY4242::0::instr"));
            });
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Client.Initialize();
        }

        public ServerRunner Server { get; }

        public KingfisherCommunicationClient Client { get; }

        /// <summary>Calls a route; the answer's metadata, or an exception with the route's error text.</summary>
        public IMetaDictionary Call(string method, IMetaDictionary data = null, int timeout = 30000)
        {
            return RouteCalls.Send(Client, method, data, timeout).GetMetadata();
        }

        /// <summary>The manually editable elements as "name" -> agent.</summary>
        public Dictionary<string, string> Editable()
        {
            return Call("Ace-GetManuallyEditableDevices").GetMetaList("ManuallyEditableDevices").Cast<IList<object>>()
                .GroupBy(i => (string)i[0]).ToDictionary(g => g.Key, g => (string)g.First()[1]);
        }

        public MetaDictionary Parameters(string method, string agent, string name)
        {
            return Call(method, new MetaDictionary { { "AgentName", agent }, { "DeviceIdentifier", name } }).GetMetadata("DeviceParameters");
        }

        public void AddOrUpdate(string agent, string name, IMetaDictionary parameters)
        {
            Call("Ace-AddOrUpdateDeviceManually", new MetaDictionary { { "AgentName", agent }, { "DeviceIdentifier", name }, { "DeviceParameters", parameters } }, 60000);
        }

        public void Dispose()
        {
            Server.Dispose();
        }

        // Writes one key of Mono's file-backed registry (key folders are lower case).
        public static void SeedKey(string registry, string key, params (string Name, object Value)[] values)
        {
            var dir = Path.Combine(new[] { registry, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values.Select(v =>
                $"<value name=\"{SecurityElement.Escape(v.Name)}\" type=\"{(v.Value is int ? "int" : "string")}\">{SecurityElement.Escape(v.Value.ToString())}</value>")) + "</values>");
        }
    }
}
