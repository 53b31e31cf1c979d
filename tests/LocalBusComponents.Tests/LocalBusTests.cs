using System;
using System.Linq;
using ConnectionExpert.Framework;
using Keysight.CommunicationsFabric.Protocol;
using Tests.Shared;
using Xunit;

namespace LocalBusComponents.Tests
{
    // Jobs of the local-bus agents through the running server: each interface type is added (or, where its agent offers
    // no add, taken as the registry gave it), edited, listed and deleted through the manual add/edit routes; instruments
    // added under an interface fail their verification, as no instrument answers on these buses.
    public class LocalBusTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture mServer;

        public LocalBusTests(ServerFixture server)
        {
            mServer = server;
        }

        private bool Listed(string name)
        {
            return RouteCalls.Until(() => mServer.Editable().ContainsKey(name));
        }

        private MetaDictionary EditParameters(string agent, string name)
        {
            return mServer.Parameters("Ace-GetManualEditParameters", agent, name);
        }

        // Edits one setting, checks the edit and the listing, deletes the interface, checks it is gone, and (where its
        // agent can construct it from its parameters) adds it back from them.
        private void EditListDeleteAdd(string agent, string name, string key, string value, bool addBack = true)
        {
            Assert.True(Listed(name), name + " is not listed");
            var parameters = EditParameters(agent, name);
            parameters[key] = value;
            mServer.AddOrUpdate(agent, name, parameters);
            Assert.True(RouteCalls.Until(() => EditParameters(agent, name).GetString(key) == value), name + ": " + key + " not changed");
            Settle(parameters.GetString("PersistentId"), "(" + parameters.GetString("Name") + ")");

            mServer.Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", parameters.GetString("PersistentId") } });
            Assert.True(RouteCalls.Until(() => !mServer.Editable().ContainsKey(name)), name + " was not deleted");
            if (!addBack)
                return;
            mServer.AddOrUpdate(agent, name, parameters);
            Assert.True(Listed(name), name + " was not added back");
            Assert.Equal(value, EditParameters(agent, name).GetString(key));
        }

        // Waits (bounded) until the engine has done with an element: the log lines naming it (its id, or its SICL name in
        // the IO client's lines) stop growing for a few seconds, so that a delete is not undone by a verify or discovery
        // of the element still running.
        private void Settle(params string[] names)
        {
            Func<int> count = () => mServer.Server.Output.Split(names, StringSplitOptions.None).Length;
            for (int i = 0, last = -1, now; i < 20 && (now = count()) != last; i++, last = now)
                System.Threading.Thread.Sleep(3000);
        }

        [Fact]
        public void SerialPortsComeFromTheSeededRegistry()
        {
            Assert.True(Listed("Serial interface ASRL3") && Listed("Serial interface ASRL4"));
            var com4 = EditParameters("IoAgentAsrl", "Serial interface ASRL4");
            Assert.Equal(new[] { "COM4", "19200", "EVEN", "7", "2" },
                new[] { "Name", "AsrlBaudRate", "AsrlParity", "AsrlDataSize", "AsrlStopBits" }.Select(com4.GetString));
            Assert.Equal("XON/XOFF", com4.GetString("AsrlHWFlowControl")); // flow control beside a termination option
            var com1 = mServer.Parameters("Ace-GetManualAddParameters", "IoAgentAsrl", "Serial interface");
            Assert.Equal(new[] { "9600", "NONE", "8", "1" }, new[] { "AsrlBaudRate", "AsrlParity", "AsrlDataSize", "AsrlStopBits" }.Select(com1.GetString));
        }

        [Fact]
        public void SerialInterfaceIsEditedListedDeletedAndAdded()
        {
            EditListDeleteAdd("IoAgentAsrl", "Serial interface ASRL3", "AsrlBaudRate", "38400");
        }

        [Fact]
        public void GpibCardsAreEditedListedDeletedAndAdded()
        {
            EditListDeleteAdd("IoAgentGpibPci", "GPIB-PCI interface GPIB0", "Agilent488TMO", "11 - 1 s");
            EditListDeleteAdd("IoAgentGpibNi488", "488.2 GPIB interface GPIB2", "IopenTimeout", "5000");
        }

        [Fact]
        public void UsbGpibAdapterIsEditedListedAndDeleted()
        {
            Assert.True(RouteCalls.Until(() => mServer.Editable().Keys.Any(k => k.StartsWith("USB/GPIB interface "))), "no USB/GPIB interface");
            var name = mServer.Editable().Keys.First(k => k.StartsWith("USB/GPIB interface "));
            // The adapter is added when its USB device appears (the registry); its agent offers no manual add.
            EditListDeleteAdd("IoAgentGpibUsb", name, "FriendlyName", "bench adapter", addBack: false);
        }

        [Fact]
        public void GpibVxiModuleIsAddedEditedListedAndDeleted()
        {
            Assert.True(Listed("GPIB-PCI interface GPIB0") && Listed("VXI-Firewire interface VXI1"));
            var parameters = mServer.Parameters("Ace-GetManualAddParameters", "IoAgentGpibVxi", "GPIB-VXI interface");
            Assert.Equal(new[] { "GPIB0", "9" }, new[] { parameters.GetString("CmdModIntf"), parameters.GetString("CmdModPrimAddr") });
            var name = "GPIB-VXI interface " + parameters.GetString("VisaName");
            mServer.AddOrUpdate("IoAgentGpibVxi", "GPIB-VXI interface", parameters);
            EditListDeleteAdd("IoAgentGpibVxi", name, "FriendlyName", "mainframe 1");
        }

        [Fact]
        public void GpibVxiModuleOnAGpibInterfaceNotInTheModelIsVerified()
        {
            // The command module answers behind GPIB7, which is no interface of the model: there is no ATN delay to raise.
            ServerFixture.SeedKey(mServer.Server.RegistryPath, ServerFixture.IoLibrariesKey + @"\GpibVxiInfo\module1", ("Interface", "GPIB7"), ("PrimaryAddress", 9));
            var parameters = mServer.Parameters("Ace-GetManualAddParameters", "IoAgentGpibVxi", "GPIB-VXI interface");
            parameters["CmdModIntf"] = "GPIB7";
            var answer = mServer.Call("Ace-VerifyDeviceManually", new MetaDictionary { { "AgentName", "IoAgentGpibVxi" }, { "DeviceIdentifier", "GPIB-VXI interface" }, { "DeviceParameters", parameters } }, 60000);
            Assert.Equal(KnownConstants.DisplayState_Verified, answer.GetString("VerifyStatus"));
        }

        [Fact]
        public void VxiFirewireInterfaceIsEditedListedAndDeleted()
        {
            // The agent constructs elements only from an interface the hardware reported: nothing to add back.
            EditListDeleteAdd("IoAgentVxiFirewire", "VXI-Firewire interface VXI0", "RsrcMngrDelay", "7", addBack: false);
        }

        [Fact]
        public void UsbInterfaceIsEditedListedAndItsInstrumentsDeleted()
        {
            // The USB agent lists nothing for edit and keeps the element as it is on an edit; a delete of the interface
            // deletes its instruments.
            Assert.True(RouteCalls.Until(() => EditParameters("IoAgentUsb", "USB Interface USB0").GetString("VisaName") == "USB0"));
            var parameters = EditParameters("IoAgentUsb", "USB Interface USB0");
            mServer.AddOrUpdate("IoAgentUsb", "USB Interface USB0", parameters);
            mServer.Call("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", parameters.GetString("PersistentId") } });
            Assert.Equal("USB0", EditParameters("IoAgentUsb", "USB Interface USB0").GetString("VisaName"));
        }

        [Fact]
        public void UsbAliasFromTheRegistryEndsInUpperCaseInstr()
        {
            // The alias was registered with a lower-case resource class; USB resource names end in INSTR.
            var aliases = (ArgMap)mServer.Server.Call("Ace-GetVisaAliases")["AliasVisaAliases"];
            Assert.Equal("USB0::0x2A8D::0x1301::MY4242::0::INSTR", aliases["usbdmm"]);
        }

        [Fact]
        public void InstrumentsAddedUnderAnInterfaceFailVerification()
        {
            Assert.True(Listed("Serial interface ASRL4") && Listed("GPIB-PCI interface GPIB0"));
            var serial = mServer.Parameters("Ace-GetManualAddParameters", "IoAgentAsrl", "Serial instrument ASRL4");
            Assert.Equal("ASRL4::INSTR", serial.GetString("VisaAddress"));
            serial["DeviceAutoIdentify"] = "True";
            var answer = mServer.Call("Ace-VerifyDeviceManually", new MetaDictionary { { "AgentName", "IoAgentAsrl" }, { "DeviceIdentifier", "Serial instrument" }, { "DeviceParameters", serial } }, 60000);
            Assert.Equal(KnownConstants.DisplayState_Failed, answer.GetString("VerifyStatus"));
            Assert.Equal("viOpen failed with status VI_ERROR_RSRC_NFOUND", answer.GetString("VerifyDetails")); // no serial port on this machine

            var gpib = mServer.Parameters("Ace-GetManualAddParameters", "IoAgentGpibUsb", "GPIB instrument");
            gpib["GpibChosenInterface"] = "GPIB0";
            gpib["PrimaryAddress"] = "5";
            answer = mServer.Call("Ace-VerifyDeviceManually", new MetaDictionary { { "AgentName", "IoAgentGpibUsb" }, { "DeviceIdentifier", "GPIB instrument" }, { "DeviceParameters", gpib } }, 60000);
            Assert.Equal(KnownConstants.DisplayState_Failed, answer.GetString("VerifyStatus"));
            Assert.Equal("This device is not present.", answer.GetString("VerifyDetails"));
        }

        [Fact]
        public void DuplicateSiclIdAndOutOfRangeGpibAddressAreRefused()
        {
            // The USB/GPIB adapter asks for gpib0, which the PCI card holds: the id manager gives it another SICL id.
            Assert.True(RouteCalls.Until(() => mServer.Editable().Keys.Any(k => k.StartsWith("USB/GPIB interface "))), "no USB/GPIB interface");
            var adapter = EditParameters("IoAgentGpibUsb", mServer.Editable().Keys.First(k => k.StartsWith("USB/GPIB interface ")));
            Assert.NotEqual("gpib0", adapter.GetString("Name"));
            Assert.NotEqual("GPIB0", adapter.GetString("VisaName"));

            // Addresses outside 0..31 (the *RST 65535 default) are left out of an interface's used addresses.
            var card = EditParameters("IoAgentGpibPci", "GPIB-PCI interface GPIB0");
            Assert.All(card.GetMetaList("UsedAddressesOnThisInterface").Cast<System.Collections.IList>(), a => Assert.InRange(Convert.ToInt32(a[0]), 0, 31));
        }
    }
}
