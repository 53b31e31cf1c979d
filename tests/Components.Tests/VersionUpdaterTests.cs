/*
 * Exercises the server's update-check routes over the shared fixture's connection. The tests poll
 * Ace-GetDorbelioUpdateInfo until AvailableDorbelioVersion is no longer empty, because the feed
 * fills it in only after a while. They then check the offered version, the settings route and how
 * its values persist in the server's registry file, and the DeviceIO.config override. That
 * override file is handled through UpdateDeviceIoConfigTests' Swap and Restore.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Linq;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Components.Tests
{
    // ConnectionExpert.Server.Components.VersionUpdater's routes as the client's update dialog calls them; the feed is the fixture's (URL in the non-config store).
    [Collection("Server")]
    public class VersionUpdaterTests
    {
        /// <summary>
        /// Shared with the other tests in the Server collection, so any settings a test changes
        /// must be put back.
        /// </summary>
        private readonly ServerFixture mServer;

        public VersionUpdaterTests(ServerFixture server)
        {
            mServer = server;
        }

        private ArgMap Info()
        {
            return mServer.Server.Call("Ace-GetDorbelioUpdateInfo");
        }

        // The non-config store's value as the server saved it in its registry (Mono writes keys to disk shortly after a change).
        private string Stored(string name, string expected)
        {
            // The file where the server's registry keeps the CurrentVersion key's values.
            var file = Path.Combine(mServer.Server.RegistryPath, "LocalMachine", "software", "keysight", "io libraries", "currentversion", "values.xml");
            string value = null;
            // Tries up to 100 times, 100 ms apart (about ten seconds), and stops as soon as the
            // value equals expected. It returns the last value read, so a mismatch shows up in the
            // caller's assert. A missing file or entry reads as null.
            for (var i = 0; i < 100 && value != expected; i++, Thread.Sleep(100))
                value = File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
            return value;
        }

        [Fact]
        public void OffersTheFeedVersionMatchedByInstalledVersionAndBitness()
        {
            var info = Info();
            // Up to 300 tries of 100 ms, about thirty seconds; an empty string means the feed has
            // not answered yet.
            for (var i = 0; i < 300 && (string)info["AvailableDorbelioVersion"] == ""; i++, Thread.Sleep(100))
                info = Info();

            Assert.Equal("21.1.0.0", info["InstalledDorbelioVersion"]);
            // The record named by the compatibility entry of this installed version and bitness, not the generic one.
            Assert.Equal("21.2.0.0", info["AvailableDorbelioVersion"]);
            Assert.Equal("http://127.0.0.1/default", info["AvailableDorbelioVersionDownloadUrl"]);
            Assert.Equal("http://127.0.0.1/default-readme", info["AvailableDorbelioVersionReadmeUrl"]);
            Assert.True((bool)info["IsNewDorbelioVersionAvailable"]);
        }

        [Fact]
        public void DisableAndSkipSettingsPersistInTheNonConfigStore()
        {
            for (var i = 0; i < 300 && (string)Info()["AvailableDorbelioVersion"] == ""; i++)
                Thread.Sleep(100);
            try
            {
                var model = mServer.Server.Call("AceDorbelioUpdateVersionUpdateSettings", new ArgMap { { "DisableChecks", true }, { "SkipVersion", true } });
                Assert.True((bool)model["DisableChecks"]);
                Assert.True((bool)model["SkipVersion"]);
                // Stored polls because the registry reaches disk some time after the change.
                Assert.Equal("True", Stored("DorbelioUpdateChecksDisabled", "True"));
                Assert.Equal("21.2.0.0", Stored("DorbelioUpdateSkippedVersion", "21.2.0.0"));

                // Turning the skip off through this route returns an empty reply.
                Assert.Empty(mServer.Server.Call("Ace-DorbelioUpdateGetVersion", new ArgMap { { "DorbelioUpdateSkipVersion", false } }));
                Assert.False((bool)Info()["SkipVersion"]);
                // Turning the skip off clears the stored version to an empty string rather than
                // removing it.
                Assert.Equal("", Stored("DorbelioUpdateSkippedVersion", ""));
            }
            finally
            {
                // Resets both settings even after a failed assert, so later tests in the shared
                // server see checks enabled.
                mServer.Server.Call("AceDorbelioUpdateVersionUpdateSettings", new ArgMap { { "DisableChecks", false }, { "SkipVersion", false } });
            }
            Assert.False((bool)Info()["DisableChecks"]);
        }

        [Fact]
        public void TheDeviceIoConfigFileSuppressesChecks()
        {
            var old = UpdateDeviceIoConfigTests.Swap(Config(1));
            try
            {
                // Each rewrite gets a later write time (2 s ahead, then 4 s ahead), so the two
                // versions of the file carry distinct, increasing timestamps even when written in
                // the same second.
                File.SetLastWriteTime(UpdateDeviceIoConfigTests.ConfigFile, DateTime.Now.AddSeconds(2));
                var info = Info();
                Assert.True((bool)info["SuppressChecks"]);
                // A suppression coming from the file also shows up as DisableChecks.
                Assert.True((bool)info["DisableChecks"]);

                File.WriteAllText(UpdateDeviceIoConfigTests.ConfigFile, Config(0));
                File.SetLastWriteTime(UpdateDeviceIoConfigTests.ConfigFile, DateTime.Now.AddSeconds(4));
                Assert.False((bool)Info()["SuppressChecks"]);
            }
            finally
            {
                UpdateDeviceIoConfigTests.Restore(old);
            }
        }

        private static string Config(int disabled)
        {
            // The element text is 1 to suppress checks or 0 to allow them.
            return "<DeviceIO><DORBELIOUpdate><DORBELIOUpdateChecksDisabled>" + disabled + "</DORBELIOUpdateChecksDisabled></DORBELIOUpdate></DeviceIO>";
        }
    }
}
