/*
 * Starts one server process with a seeded registry key and one communication client on this
 * process, then exercises the server's routes through that client. ServerFixture launches the
 * server and initializes the client in its constructor, and wraps route calls so that an answer
 * comes back as its metadata and a failure as an InvalidOperationException carrying the route's
 * error text. xUnit builds one fixture for the whole ServerRouteTests class, so its facts share
 * one server. Aliases, options and favorites written by one fact stay visible to the others, which
 * is why the facts use random names or set options back. The acknowledgment facts match
 * publications to the rescan request id they sent, and use a wait handle to block until that
 * publication arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ConnectionExpert.Client.Components.Communication;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Keysight.CommunicationsFabric.Protocol;
using Tests.Shared;
using Xunit;

namespace Server.Tests
{
    /// <summary>The server process, and ConnectionExpert.Client.Components.Communication's client on this process's node, as the client modules use it.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Written as CurrentVersion under the seeded key; the version route is expected to answer
        /// with exactly this string.
        /// </summary>
        public const string Version = "21.1.0.0";

        public ServerFixture()
        {
            // The product key the installation creates, in this server's own registry; the persisted data (aliases,
            // favorites, options) is kept in the SQLite store, as _UseRegistryForPersistedData is not set.
            Server = ServerRunner.Start(registry => ServerRunner.SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries\CurrentVersion", ("CurrentVersion", Version)));
            // The client gets an empty configuration and a fresh logger factory, and is
            // initialized here, before any fact sends a call or subscribes.
            Client = new KingfisherCommunicationClient(new ConfigurationBuilder().Build(), new LoggerFactory());
            Client.Initialize();
        }

        public ServerRunner Server { get; }

        public KingfisherCommunicationClient Client { get; }

        /// <summary>Calls a route; the answer's metadata, or an exception with the route's error text.</summary>
        public IMetaDictionary Call(string method, object data = null)
        {
            // Every call made through the fixture passes the same 15000 timeout to
            // RouteCalls.Send, and only the unwrapped metadata of the answer is returned.
            return RouteCalls.Send(Client, method, data, 15000).GetMetadata();
        }

        /// <summary>
        /// For routes expected to fail. Assert.Throws fails the fact when the call succeeds or
        /// throws another exception type; otherwise it returns the message so that callers can
        /// compare the server's exact error text.
        /// </summary>
        public string CallError(string method, object data = null)
        {
            return Assert.Throws<InvalidOperationException>(() => Call(method, data)).Message;
        }

        public void Dispose()
        {
            // xUnit calls this after the class's last fact, ending the server started in the
            // constructor.
            Server.Dispose();
        }
    }

    public class ServerRouteTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture mServer;

        public ServerRouteTests(ServerFixture server)
        {
            mServer = server;
        }

        [Fact]
        public void ServerLoadsTheComponentsOfItsFolderAndServesTheFabric()
        {
            var log = mServer.Server.Output;
            // For each component, the first log line naming its DLL must report one loaded
            // component. When no line names the DLL, FirstOrDefault yields null and ?? "" turns
            // that into a failed Contains instead of a null argument error.
            foreach (var component in new[] { "Communication", "Discovery", "IO", "DataStore" })
                Assert.Contains("Loaded 1 component(s) from ", log.Split('\n').FirstOrDefault(l => l.Contains("ConnectionExpert.Server.Components." + component + ".dll")) ?? "");
            Assert.Contains("IO Libraries Service is ready", log);
            Assert.Contains("Finish initialize discovery process", log);
        }

        /// The store the server loads at start holds the installed version and the discovery service's name.
        [Fact]
        public void VersionAndDiscoveryServiceNameAreAnsweredFromTheStore()
        {
            Assert.Equal(ServerFixture.Version, mServer.Call("AceGetDorbelioVersion_Method").GetString("Version", ""));
            var name = mServer.Call("GetSpecificNonConfigKeyValue_Method", new MetaDictionary { { "GetSpecificNonConfigKey", "GetDiscoveryServiceName" } });
            Assert.Equal("KeysightInstrumentDiscoveryService", name.GetString("GetSpecificNonConfigKey", ""));
        }

        [Fact]
        public void RescanIsAcknowledgedOnItsTopicAndTheSnapshotListsInstruments()
        {
            // Filled by the subscription callback and read only after the wait handle is set.
            IMetaDictionary ack = null;
            var received = new ManualResetEvent(false);
            mServer.Client.Subscribe(KnownConstants.AceAcknowledgment_Publication, (topic, body) =>
            {
                // Other publications on this shared topic are ignored; only the one carrying this
                // fact's request id is kept.
                if (body.GetMetadata().GetString("AckRequestId", "") == "rescan-1")
                {
                    ack = body.GetMetadata();
                    received.Set();
                }
            });

            // The acknowledgment parameters ride nested inside the request. The asserts below
            // expect AckRequestId to be echoed and AckSuccessCode to come back as AckResponse.
            var request = new MetaDictionary { { "AcknowledgmentRequestParameters", new MetaDictionary { { "AckRequestId", "rescan-1" }, { "AckSuccessCode", "done" } } } };
            // The route itself answers with an empty dictionary; the acknowledgment arrives later
            // and separately, on the topic.
            Assert.Empty(mServer.Call("InitiateRescan", request));
            Assert.True(received.WaitOne(30000), "no acknowledgment published");
            Assert.Equal("done", ack.GetString("AckResponse"));

            Assert.True(mServer.Call("GetAllInstrumentsSnapshot").ContainsKey("Instruments"));
        }

        /// A handler subscribed and unsubscribed twice on a topic gets no more publications of it.
        [Fact]
        public void HandlerSubscribedAndUnsubscribedTwiceIsNotCalled()
        {
            int calls = 0;
            // Interlocked keeps the count exact if publications arrive on a thread other than the
            // test's.
            SubscribeResponseDelegate handler = (topic, body) => Interlocked.Increment(ref calls);
            // The same delegate instance goes to both Subscribe and Unsubscribe in each of the two
            // rounds, so each Unsubscribe names the handler that was added.
            for (int i = 0; i < 2; i++)
            {
                mServer.Client.Subscribe(KnownConstants.AceAcknowledgment_Publication, handler);
                mServer.Client.Unsubscribe(KnownConstants.AceAcknowledgment_Publication, handler);
            }
            var received = new ManualResetEvent(false);
            // A separate handler acts as the marker that the rescan-2 publication has been
            // delivered.
            mServer.Client.Subscribe(KnownConstants.AceAcknowledgment_Publication, (topic, body) =>
            {
                if (body.GetMetadata().GetString("AckRequestId", "") == "rescan-2")
                    received.Set();
            });

            var request = new MetaDictionary { { "AcknowledgmentRequestParameters", new MetaDictionary { { "AckRequestId", "rescan-2" }, { "AckSuccessCode", "done" } } } };
            mServer.Call("InitiateRescan", request);
            Assert.True(received.WaitOne(30000), "no acknowledgment published");
            // The 500 ms pause after the marker gives a late delivery to the removed handler time
            // to show up in calls before the count is checked.
            Thread.Sleep(500);
            Assert.Equal(0, calls);
        }

        [Fact]
        public void AliasIsAddedListedMadeUniqueAndDeleted()
        {
            // Eight hex characters of a new Guid, as in "ceTest3f9a1c0b", keep this alias from
            // matching one already in the persisted store.
            var name = "ceTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            const string target = "TCPIP0::127.0.0.1::inst0::INSTR";

            mServer.Call("Ace-AddOrUpdateVisaAlias", new MetaDictionary { { "AliasName", name }, { "AliasVisaId", target }, { "AliasSiclId", "lan,4880;inst0" } });
            var aliases = mServer.Call("Ace-GetVisaAliases");
            Assert.Equal(target, aliases.GetMetadata("AliasVisaAliases").GetString(name));
            Assert.Equal("lan,4880;inst0", aliases.GetMetadata("AliasSiclAliases").GetString(name));

            // The seed is the alias just added, so a unique alias must start with it and still
            // differ from it.
            var unique = mServer.Call("Ace-GenerateUniquealias", new MetaDictionary { { "GenerateAliasSeed", name } }).GetString("GeneratedAliasName");
            Assert.StartsWith(name, unique);
            Assert.NotEqual(name, unique);

            mServer.Call("Ace-DeleteVisaAlias", new MetaDictionary { { "AliasName", name } });
            Assert.False(mServer.Call("Ace-GetVisaAliases").GetMetadata("AliasVisaAliases").ContainsKey(name));

            // The two missing-field errors are compared exactly, including the different
            // capitalisation of their texts.
            Assert.Equal("Missing alias name", mServer.CallError("Ace-AddOrUpdateVisaAlias", new MetaDictionary { { "AliasVisaId", target } }));
            Assert.Equal("missing alias VisaId", mServer.CallError("Ace-AddOrUpdateVisaAlias", new MetaDictionary { { "AliasName", name } }));
        }

        [Fact]
        public void IoOptionsAreReadAndUpdated()
        {
            Assert.True(mServer.Call("AceGetDorbelioVersion_Method").ContainsKey("Version"));
            mServer.Call("Ace-GetRemoteIoServerSettings");

            mServer.Call("Ace-UpdateVisaOptions", new MetaDictionary { { "UseLegacyPxiFormat", 1 } });
            // Convert.ToInt64 compares the value whatever integer type the metadata holds it as;
            // the option is set back to 0 afterwards.
            Assert.Equal(1L, Convert.ToInt64(mServer.Call("Ace-GetVisaOptions").GetProperty<object>("UseLegacyPxiFormat")));
            mServer.Call("Ace-UpdateVisaOptions", new MetaDictionary { { "UseLegacyPxiFormat", 0 } });

            mServer.Call("Ace-UpdateKeysight488Options", new MetaDictionary { { "IsEnabled", true } });
            Assert.True(mServer.Call("Ace-GetKeysight488Options").GetProperty<bool>("IsEnabled"));
            mServer.Call("Ace-UpdateKeysight488Options", new MetaDictionary { { "IsEnabled", false } });
            Assert.False(mServer.Call("Ace-GetKeysight488Options").GetProperty<bool>("IsEnabled"));

            // Both ASRL flags are flipped and then set to the opposite values on the next call to
            // this route.
            mServer.Call("Ace-UpdateKeysightAsrlOptions", new MetaDictionary { { "IsBackgroundProcessEnabled", false }, { "IsSticky", true } });
            var asrl = mServer.Call("Ace-GetKeysightAsrlOptions");
            Assert.False(asrl.GetProperty<bool>("IsBackgroundProcessEnabled"));
            Assert.True(asrl.GetProperty<bool>("IsSticky"));
            mServer.Call("Ace-UpdateKeysightAsrlOptions", new MetaDictionary { { "IsBackgroundProcessEnabled", true }, { "IsSticky", false } });
        }

        [Fact]
        public void OperationSessionAndOsInformationAreAnswered()
        {
            var id = Guid.NewGuid();
            // A fresh Guid has no running operation, yet the route answers with a session that
            // echoes the Id and is already finished.
            var session = mServer.Call("AceGetOperationSession", new MetaDictionary { { "Id", id.ToString() } });
            Assert.Equal(id.ToString(), session.GetString("Id"));
            Assert.True(session.GetProperty<bool>("IsFinished"));

            var os = mServer.Call("GetOsInformation");
            Assert.Equal((long)2, Convert.ToInt64(os.GetProperty<object>("Item1"))); // OsPlatform.Unix
        }

        [Fact]
        public void InstrumentRoutesAnswerAndRefuseMissingArguments()
        {
            // These listing routes are checked only for answering with their expected key, not for
            // content.
            Assert.True(mServer.Call("ACE-DoGetInstruments").ContainsKey("Instruments"));
            Assert.NotNull(mServer.Call("ACE-ConfigurationSnapshot"));
            Assert.True(mServer.Call("Ace-GetUsedInterfaceids").ContainsKey("VisaInterfaceIds"));
            Assert.True(mServer.Call("Ace-GetUsedInterfaceThumbs").ContainsKey("InterfaceThumbs"));
            Assert.True(mServer.Call("Ace-GetUsedInterfaceDiscoveryInformation").ContainsKey("InterfaceThumbs"));
            Assert.NotNull(mServer.Call("Ace-GetUsedLUs"));
            Assert.True(mServer.Call("Ace-GetAdvertisementMessages").ContainsKey("AgentAnnouncements"));
            Assert.True(mServer.Call("Ace-GetManuallyAddableDevices").ContainsKey("ManuallyAddableDevices"));
            Assert.True(mServer.Call("Ace-IsTimeForInstrumentInfoUpdateCheck").ContainsKey("IsTimeForCheck"));

            Assert.Equal("Missing parameters in call", mServer.CallError("Ace-GetManualAddParameters", new MetaDictionary()));
        }

        [Fact]
        public void ManualWorkRoutesAnswerWithTheirErrorsForUnknownOrMissingElements()
        {
            Assert.True(mServer.Call("Ace-GetManuallyEditableDevices").ContainsKey("ManuallyEditableDevices"));
            // An unknown address id gives an empty answer, not an error.
            Assert.Empty(mServer.Call("Ace-MakeAddressesSticky_Method", new MetaDictionary { { "AddressesIds", new MetaList { "no-such-address" } } }));
            Assert.Equal("Missing parameters in call", mServer.CallError("Ace-AddOrUpdateDeviceManually", new MetaDictionary()));
            Assert.Equal("Missing parameters in call", mServer.CallError("Ace-VerifyDeviceManually", new MetaDictionary()));
            Assert.Equal("Didn't find this instrument.", mServer.CallError("Ace-DoRefreshInstrumentManually", new MetaDictionary { { "UniqueInstrumentIdentity", "no-such-instrument" } }));
            Assert.Equal("Didn't find this interface.", mServer.CallError("Ace-DoRefreshInterfaceManually", new MetaDictionary { { "PersistentId", "no-such-interface" } }));
            Assert.Equal("Missing device id", mServer.CallError("Ace-DeleteInstrument", new MetaDictionary()));
            Assert.Equal("No device matches the id", mServer.CallError("Ace-DeleteInstrument", new MetaDictionary { { "PersistentId", "no-such-device" } }));
        }

        [Fact]
        public void InstrumentInformationIsFetchedFromItsJumpStationAndAnswered()
        {
            // Without a Model entry the route refuses before any information has been fetched.
            Assert.Equal("Missing mInstrumentRepository parameter in call", mServer.CallError("Ace-GetInstrumentModelInformation", new MetaDictionary()));

            // The jump station and its data file, served on loopback.
            var listener = new System.Net.HttpListener();
            // Next's upper bound is exclusive, so the port is between 33000 and 39999.
            var port = new Random().Next(33000, 40000);
            var prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            var files = new Dictionary<string, string>
            {
                { "/jump", "{\"SchemaVersion\":\"1\",\"LastUpdated\":\"2030-01-01T00:00:00Z\",\"DataUrl\":\"" + prefix + "data\"}" },
                { "/data", "{\"T1\":\"https://products.example/{Id1}\",\"T2\":\"https://images.example/{Id2}\",\"RawData\":[{\"Model\":\"SIM-100\",\"Title\":\"Stand-in meter\",\"Class\":\"DMM\",\"Id1\":\"p1\",\"Id2\":\"i1\",\"Web\":\"{T1}\",\"Image\":\"{T2}\",\"ImageTS\":\"5\",\"Width\":\"64\"}]}" },
            };
            // The loop serves each request by its path until listener.Stop makes GetContext throw;
            // the empty catch then ends the thread, and IsBackground keeps it from holding the
            // process open.
            var serving = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var http = listener.GetContext();
                        var body = System.Text.Encoding.UTF8.GetBytes(files[http.Request.Url.AbsolutePath]);
                        http.Response.OutputStream.Write(body, 0, body.Length);
                        http.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            serving.Start();
            // The database is placed in the server's registry folder, so it belongs to this run's
            // server.
            var db = System.IO.Path.Combine(mServer.Server.RegistryPath, "InstrumentInformation.db");
            try
            {
                var update = new MetaDictionary { { "DbPath", db }, { "InstInfoUrl", prefix + "jump" } };
                // The first fetch finds data newer than anything stored and imports it.
                Assert.True(mServer.Call("Ace-UpdateInstrumentInfoIfNewerAvailable", update).GetProperty<bool>("Updated"));

                // newer data that does not import leaves the database as it was
                files["/data"] = "{\"RawData\":[";
                Assert.False(mServer.Call("Ace-UpdateInstrumentInfoIfNewerAvailable", update).GetProperty<bool>("Updated"));
            }
            finally
            {
                listener.Stop();
            }

            // The listener is already stopped, so this answer comes from the database written by
            // the first update.
            var info = mServer.Call("Ace-GetInstrumentModelInformation", new MetaDictionary { { "Model", "SIM-100" } });
            Assert.Equal("Stand-in meter", info.GetString("Title"));
            Assert.Equal("https://products.example/p1", info.GetString("ProductPageUrl"));
            Assert.Equal("Found no instrument information for 'NO-SUCH'", mServer.CallError("Ace-GetInstrumentModelInformation", new MetaDictionary { { "Model", "NO-SUCH" } }));
        }

        [Fact]
        public void FavoriteSettingIsChangedAndRead()
        {
            // A random suffix keeps this instrument's favorite setting apart from those of earlier
            // runs in the shared store.
            var id = "ceTestInstrument" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var change = new MetaDictionary { { "UniqueInstrumentIdentity", id }, { "AddressesIds", new MetaList { "no-such-address" } }, { "InstrumentFavoriteSetting", "Favorite" } };
            // The route answers with the setting it stored, even though the address id is unknown.
            Assert.Equal("Favorite", mServer.Call("Ace-ChangeAddressesFavoriteSetting", change).GetString("InstrumentFavoriteSetting"));

            var request = new MetaDictionary { { "UniqueInstrumentIdentity", id } };
            Assert.Equal("Favorite", mServer.Call("Ace-GetInstrumentFavoriteSetting", request).GetString("InstrumentFavoriteSetting"));
            Assert.True(mServer.Call("Ace-GetInstrumentInFavSettings", request).GetProperty<bool>("InFavoriteSettings"));

            // Each favorites route reports a missing identity with its own error text.
            Assert.Equal("Missing parameter: UniqueInstrumentIdentity", mServer.CallError("Ace-GetInstrumentFavoriteSetting", new MetaDictionary()));
            Assert.Equal("Error parameters", mServer.CallError("Ace-GetInstrumentInFavSettings", new MetaDictionary()));
        }
    }
}
