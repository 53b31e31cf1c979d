using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Tests.Shared;
using Xunit;
using Xunit.Abstractions;

namespace PxiServer.Tests
{
    // The chassis jobs of the PXI component through the running server, called as the client's PXI pages call them.
    public class PxiServerTests : IClassFixture<PxiServerFixture>
    {
        private readonly PxiServerFixture mServer;
        private readonly ITestOutputHelper mOut;

        public PxiServerTests(PxiServerFixture server, ITestOutputHelper output)
        {
            mServer = server;
            mOut = output;
            PxiServerFixture.SeedChassisFile();
        }

        private static List<int> ChassisNumbersInFile()
        {
            return XDocument.Load(PxiServerFixture.ChassisFile).Root.Elements("Chassis").Select(c => (int)c.Attribute("Chassis_Num")).ToList();
        }

        private List<int> ChassisInSnapshot()
        {
            var chassis = mServer.Send("ACE-ConfigurationSnapshot").GetMetadata().GetMetaList("ChassisChanges");
            return chassis == null ? new List<int>() : chassis.Cast<IMetaDictionary>().Select(c => c.GetInt("ChassisNumber", -1)).OrderBy(n => n).ToList();
        }

        [Fact]
        public void SnapshotShowsTheReportedChassisAndItsModules()
        {
            string snapshot = null;
            Assert.True(RouteCalls.Until(() => (snapshot = mServer.Snapshot()).Contains(PxiServerFixture.SerialNumber)
                && snapshot.Contains("PX200")), mServer.Server.Output);
            mOut.WriteLine(snapshot);
            Assert.Contains("\"VisaAddress\":\"PXI0::1::BACKPLANE\"", snapshot);
            Assert.Contains("\"VisaAddress\":\"PXI0::5-0.0::INSTR\"", snapshot);
            Assert.Contains("\"VisaAddress\":\"PXI0::CHASSIS1::SLOT5::INDEX0::INSTR\"", snapshot);
        }

        /// The PXI configuration wizard's list of every chassis (Ace-GetAllChassis) answers as the fabric carries lists.
        [Fact]
        public void AllChassisAreListed()
        {
            IMetaList chassis = null;
            Assert.True(RouteCalls.Until(() => (chassis = mServer.Send("Ace-GetAllChassis").GetMetadata().GetMetaList("list")).Count > 0), mServer.Server.Output);
            var only = (IMetaDictionary)chassis.Single();
            Assert.Equal(PxiServerFixture.SerialNumber, only.GetString("SerialNumber", ""));
            Assert.Equal(PxiServerFixture.Model, only.GetString("ModelNumber", ""));
        }

        [Fact]
        public void TriggerLinesAreReadReservedAndRoutedThroughTheTriggerManager()
        {
            var info = mServer.Call<RawChassisRounteModel>("Ace-GetTriggerInformation", new RawChassisRequest { ChassisNumber = 1 });
            mOut.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(info));
            Assert.Equal(new[] { 1, 2 }, info.Segments.Select(s => s.Number));
            Assert.Equal(new[] { 5, 6, 7, 8, 9 }, info.Segments[1].Slots);
            Assert.All(info.Segments, s => Assert.Equal(new bool[8], s.Reservations));
            Assert.True(info.IsRoutingSupported);

            // Line 2 of bus 1 reserved and driven from line 2 of bus 2, as the trigger page sends it.
            var bus1 = info.Segments[0];
            bus1.Reservations[2] = true;
            bus1.TriggerOwners[2] = "Keysight_Persistent";
            bus1.RoutingSourceBus[2] = 2;
            bus1.RoutingSourceTrigger[2] = 2;
            var updated = mServer.Call<RawChassisRounteModel>("Ace-UpdateTriggerInformation", info);
            mOut.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(updated));
            Assert.Equal(string.Empty, updated.Message ?? string.Empty);

            var again = mServer.Call<RawChassisRounteModel>("Ace-GetTriggerInformation", new RawChassisRequest { ChassisNumber = 1 });
            mOut.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(again));
            Assert.True(again.Segments[0].Reservations[2]);
            Assert.Equal("Keysight_Persistent", again.Segments[0].TriggerOwners[2]);
            Assert.Equal(2, again.Segments[0].RoutingSourceBus[2]);
            Assert.False(again.Segments[0].Reservations[3]);

            // Released again, so the line is free for the other tests.
            again.Segments[0].Reservations[2] = false;
            again.Segments[0].RoutingSourceBus[2] = 0;
            again.Segments[0].RoutingSourceTrigger[2] = 0;
            mServer.Call<RawChassisRounteModel>("Ace-UpdateTriggerInformation", again);
        }

        [Fact]
        public void RenumberChassisRewritesTheChassisNumberFile()
        {
            var request = new RawChassisRenumberModel();
            request.NumberMappings[1] = 7;
            var session = mServer.Call<OperationSession>("Ace-RenumberChassis", request, 60000);
            mOut.WriteLine(session.Status);
            Assert.True(session.IsValid);
            Assert.Equal(new[] { 7 }, ChassisNumbersInFile());

            // The resource manager (here the test) reports the chassis under its new number: the server rediscovers it.
            try
            {
                mServer.ReportChassis(7);
                Assert.True(RouteCalls.Until(() => ChassisInSnapshot().SequenceEqual(new[] { 7 })), mServer.Snapshot());
            }
            finally
            {
                mServer.ReportChassis(1);
                Assert.True(RouteCalls.Until(() => ChassisInSnapshot().SequenceEqual(new[] { 1 })), mServer.Snapshot());
            }
        }

        /// With two chassis in the chassis number file, a mapping that swaps their numbers swaps them; one that gives a
        /// chassis the number the other keeps is refused and leaves the file as it was.
        [Fact]
        public void RenumberChassisSwapsTwoChassisAndRefusesADuplicateNumber()
        {
            var file = XDocument.Load(PxiServerFixture.ChassisFile);
            var second = new XElement(file.Root.Element("Chassis"));
            second.SetAttributeValue("Chassis_Num", 2);
            second.SetAttributeValue("Serial_Num", "MY00PXI20");
            file.Root.Add(second);
            file.Save(PxiServerFixture.ChassisFile);

            var swap = new RawChassisRenumberModel();
            swap.NumberMappings[1] = 2;
            swap.NumberMappings[2] = 1;
            Assert.True(mServer.Call<OperationSession>("Ace-RenumberChassis", swap, 60000).IsValid);
            Assert.Equal(new[] { 2, 1 }, ChassisNumbersInFile());

            var duplicate = new RawChassisRenumberModel();
            duplicate.NumberMappings[2] = 1;
            Assert.Contains("already used", Assert.Throws<InvalidOperationException>(() => mServer.Send("Ace-RenumberChassis", duplicate)).Message);
            Assert.Equal(new[] { 2, 1 }, ChassisNumbersInFile());
        }

        [Fact]
        public void DeleteChassisRemovesItFromTheChassisNumberFile()
        {
            // Delete needs the vendor's resource manager to be the active one (the PXI settings page sets it).
            var settings = new MetaDictionary { { "PXIResourceManagerCustomMode", 1 }, { "PXITriggerManagerCustomMode", 0 },
                { "PXIActiveResourceManager", PxiServerFixture.ResourceManager }, { "PXIGenericTriggerManager", "" } };
            mServer.Send("AceSetRmTmSetting", settings);

            var session = mServer.Call<OperationSession>("Ace-DeleteChassis", new RawChassisRequest { ChassisNumber = 1 }, 60000);
            mOut.WriteLine(session.Status);
            Assert.True(session.IsValid);
            Assert.Empty(ChassisNumbersInFile());
        }

        /// A USB-attached chassis through its driver: the firmware state is read (not up to date), updated and read again;
        /// the chassis identifies itself, and one that is not attached can't be identified.
        [Fact]
        public void UsbChassisFirmwareIsUpdatedAndTheChassisIdentified()
        {
            var chassis = new MetaDictionary { { "PxiChassisID", PxiServerFixture.UsbChassisId } };
            Assert.False(mServer.Send("AceGetFpgaState", chassis).GetMetadata().GetBool("PxiFpgaChassisState"));
            Assert.True(mServer.Send("AceUpdateFpgaState", chassis).GetMetadata().GetBool("PxiFpgaChassisState"));
            Assert.True(mServer.Send("AceGetFpgaState", chassis).GetMetadata().GetBool("PxiFpgaChassisState"));
            mServer.Send("AceDoIdentifyChassis", chassis);
            Assert.Equal("Unable to identify Ingot chassis. Chassis ID: USB-NOSUCH", Assert.Throws<InvalidOperationException>(() =>
                mServer.Send("AceDoIdentifyChassis", new MetaDictionary { { "PxiChassisID", "USB-NOSUCH" } })).Message);
        }

        [Fact]
        public void InvalidChassisNumbersAreRefused()
        {
            var error = Assert.Throws<InvalidOperationException>(() => mServer.Send("Ace-GetTriggerInformation", new RawChassisRequest { ChassisNumber = -1 }));
            Assert.Equal("Request is not valid.", error.Message);

            var renumber = new RawChassisRenumberModel();
            renumber.NumberMappings[1] = 0;
            error = Assert.Throws<InvalidOperationException>(() => mServer.Send("Ace-RenumberChassis", renumber));
            Assert.Contains("New chassis number 0 is out of range.", error.Message);

            // A chassis the resource manager does not report has no trigger buses; it is not in the chassis number file.
            var info = mServer.Call<RawChassisRounteModel>("Ace-GetTriggerInformation", new RawChassisRequest { ChassisNumber = 3 });
            Assert.Empty(info.Segments);
            Assert.Equal("invalid_parameter", info.Message);
            Assert.Equal(new[] { 1 }, ChassisNumbersInFile());
        }
    }
}
