/*
 * Sends data contracts through the same conversions the client and the server use, then checks
 * what survives the trip. Body converts a server object into a MetaDictionary, the way a reply
 * reaches the client. A CommunicationRequest body carries client data to the server. Each test
 * reads the model back and checks behaviour that depends on the data, not only copied fields.
 */
using System;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConnectionExpert.Framework.Tests
{
    public class ContractTravelTests
    {
        // A reply as the client sees it: the server's object arrives as key/value metadata.
        private sealed class Body : IResponseBody
        {
            private readonly IMetaDictionary mMetadata;
            /// <summary>
            /// The conversion happens once, here; every later read goes through the metadata.
            /// </summary>
            public Body(object serverData) { mMetadata = serverData.ToModel<MetaDictionary>(); }
            public object Raw => mMetadata;
            public IMetaDictionary GetMetadata() => mMetadata;
            public T GetPropertyValue<T>(string name) => mMetadata.GetProperty<T>(name);
        }

        [Fact]
        public void SnapshotTravelsFromServerToClientWithItsPackages()
        {
            var instrument = new RawInstrumentModel { Id = "KEY|34461A|MY1", AgentName = "IoAgentPxi", Model = "34461A", Action = "Added" };
            // The first address carries a parent hash key and a format; the second is a backplane
            // address with neither.
            instrument.Addresses.Add(new RawAddressModel { VisaAddress = "PXI0::3-0.0::INSTR", ParentHashKey = "PXI0", AddressFormat = 2 });
            instrument.Addresses.Add(new RawAddressModel { VisaAddress = "PXI0::1::BACKPLANE" });
            instrument.Packages.Add(new InstrumentModuleDataPackage { ChassisNumber = 1, SlotNumber = 3 });
            // Added after the package is attached, so the test also checks that extra package
            // properties travel.
            instrument.GetPackage<InstrumentModuleDataPackage>().SetProperty("Extra", "x");
            var snapshot = new RawSnapshot { Instruments = { instrument }, Timestamp = DateTime.Now };

            var body = new Body(snapshot);
            var received = body.GetModel<RawSnapshot>().Instruments.Single();

            Assert.Equal(instrument.Id, received.Id);
            Assert.True(received.MergeToChassis());
            Assert.Equal(2, received.Addresses[0].AddressFormat);
            // GetParentVisaName works from the ParentHashKey that arrived, PXI0.
            Assert.Equal("PXI0", received.Addresses[0].GetParentVisaName());

            // The client loads each package by the "Name" it carries (Type.GetType, as its package converter does).
            var package = (JObject)JArray.FromObject(body.GetMetadata()["Instruments"])[0]["Packages"][0];
            // The Name must resolve to the package's type from here, or the cast on the next line
            // cannot succeed.
            var type = Type.GetType(package["Name"].Value<string>());
            var module = (InstrumentModuleDataPackage)package.ToObject(type);
            Assert.Equal(3, module.SlotNumber);
            Assert.Equal("x", module.Properties["Extra"]);
        }

        [Fact]
        public void TriggerRoutesTravelFromClientToServerAndRelinkTheirSegments()
        {
            var routes = new RawChassisRounteModel { ChassisNumber = 2, IsRoutingSupported = true };
            routes.AddSegment(new RawChassisTriggerSegmentModel { Number = 1, Reservations = { true, false } });
            routes.AddSegment(new RawChassisTriggerSegmentModel { Number = 2 });

            var request = new CommunicationRequest { Method = "Ace-UpdateTriggerInformation" };
            request.Body.Data = routes;
            var atServer = request.Body.GetData<RawChassisRounteModel>();

            // Segment parent links do not travel; they stay null until Verify relinks them.
            Assert.Null(atServer.Segments[0].Parent);
            atServer.Verify();
            // After Verify, segment 0's parent finds segment 1 as the segment that follows it.
            Assert.Same(atServer.Segments[1], atServer.Segments[0].Parent.GetNext(atServer.Segments[0]));
            // The last segment has no next segment.
            Assert.Null(atServer.GetNext(atServer.Segments[1]));
            Assert.Equal(new[] { true, false }, atServer.Segments[0].Reservations);
        }

        [Fact]
        public void SessionIsValidOnlyWithAnId()
        {
            // A session built with any Guid is valid after the trip, while empty metadata gives a
            // session with no id, which is invalid.
            Assert.True(new Body(new OperationSession(Guid.NewGuid()) { Status = "Renumbering" }).GetModel<OperationSession>().IsValid);
            Assert.False(new Body(new MetaDictionary()).GetModel<OperationSession>().IsValid);
        }
    }
}
