/*
 * Starts one server for the whole test collection, backed by a seeded file-based registry, plus a
 * small HTTP feed server on loopback. The listener is started first so its system-chosen port is
 * known when the feed URLs are written into the registry. IviRoot is created before the seeding
 * callback runs SeedIvi, which writes into it. Dispose stops the server, then the listener, which
 * ends the feed thread's accept loop, and then deletes the temporary IVI root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Tests.Shared;
using Xunit;

namespace Components.Tests
{
    // One server for the route tests, over a seeded registry: the non-config store in the registry (so the tests' values
    // stay with this server), the installed suite version, an IVI root with a config store file and soft front panels,
    // and the update feeds' URLs pointing at feeds this fixture serves on loopback. (Mono's registry lowercases key
    // names, so the driver's ProgID is lowercase in the store too.)
    public sealed class ServerFixture : IDisposable
    {
        public const string IoLibrariesKey = @"SOFTWARE\Keysight\IO Libraries\CurrentVersion";
        private readonly TcpListener mFeeds;
        private readonly Thread mFeedThread;

        public ServerFixture()
        {
            // Port 0 lets the operating system choose a free port, which is read back from
            // LocalEndpoint when the feed base URL is built.
            mFeeds = new TcpListener(IPAddress.Loopback, 0);
            mFeeds.Start();
            // A background thread cannot keep the test process alive while it is blocked in
            // AcceptTcpClient.
            mFeedThread = new Thread(ServeFeeds) { IsBackground = true };
            mFeedThread.Start();
            var feeds = "http://127.0.0.1:" + ((IPEndPoint)mFeeds.LocalEndpoint).Port + "/";
            IviRoot = ProgramRunner.TempDir();
            Server = ServerRunner.Start(registry =>
            {
                SeedKey(registry, IoLibrariesKey, ("_UseRegistryForPersistedData", 1), ("CurrentVersion", "21.1.0.0"),
                    ("CurrentVersionLegacy", "21.1"), ("CurrentVersionNumber", 2110), ("BaseDir", "/opt/suite/"), ("DataDir", "/opt/suite/data/"),
                    ("DiscoveryServiceName", "DiscoveryService"), ("DorbelioUpdateWebUrl", feeds + "suite.xml"), ("DriverUpdateWebUrl", feeds + "drivers.xml"));
                // With no values given, SeedKey writes an empty values element, so the key exists
                // without any values.
                SeedKey(registry, IoLibrariesKey + @"\InstrumentFavorites");
                SeedKey(registry, @"SOFTWARE\Keysight\IO Libraries", ("_UseRegistryForPersistedData", 1));
                SeedKey(registry, @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion", ("CurrentVersion", "21.1.0.0"));
                SeedIvi(registry);
            });
        }

        public ServerRunner Server { get; }

        public string IviRoot { get; }

        /// <summary>A route's error text.</summary>
        public string CallError(string method, ArgMap payload = null)
        {
            // ThrowsAny accepts any exception type and fails if the call returns normally; the
            // message is returned so tests can compare the server's error text.
            return Assert.ThrowsAny<Exception>(() => Server.Call(method, payload)).Message;
        }

        public void Dispose()
        {
            Server.Dispose();
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ServeFeeds
            // catches and then returns.
            mFeeds.Stop();
            Directory.Delete(IviRoot, true);
        }

        // Writes one key of Mono's file-backed registry (key folders are lower case).
        public static void SeedKey(string registry, string key, params (string Name, object Value)[] values)
        {
            // For example, key SOFTWARE\IVI under registry directory /r becomes
            // /r/LocalMachine/software/ivi.
            var dir = Path.Combine(new[] { registry, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            // Integer values are typed "int" and everything else "string", and escaping keeps
            // characters such as < or & in paths from breaking the XML. The file is overwritten,
            // so seeding a key twice keeps only the last values.
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values.Select(v =>
                $"<value name=\"{v.Name}\" type=\"{(v.Value is int ? "int" : "string")}\">{SecurityElement.Escape(v.Value.ToString())}</value>")) + "</values>");
        }

        // The IVI root (registry IviStandardRootDir) with its configuration store: one IVI-COM driver for two models whose
        // 64-bit module is a file that exists (its file version is read), and one soft front panel of each registration kind.
        private void SeedIvi(string registry)
        {
            // Using the test assembly's own path guarantees the module file exists and has a
            // readable file version.
            var module = typeof(ServerFixture).Assembly.Location;
            Directory.CreateDirectory(Path.Combine(IviRoot, "Data"));
            File.WriteAllText(Path.Combine(IviRoot, "Data", "IviConfigurationStore.xml"),
                "<IviConfigStore><IviSoftwareModule><Name>AcmeDmm</Name><Description>Acme DMM driver</Description><ProgID>acmedmm.acmedmm</ProgID>" +
                "<ModulePath64>" + SecurityElement.Escape(module) + "</ModulePath64><SupportedInstrumentModels>DMM100,DMM200</SupportedInstrumentModels>" +
                "<IviPublishedAPI><Name>IviDmm</Name><Type>IVI-COM</Type><MajorVersion>4</MajorVersion><MinorVersion>1</MinorVersion></IviPublishedAPI>" +
                "</IviSoftwareModule><IviSoftwareModule><Name>Generic</Name><ProgID>Generic</ProgID><SupportedInstrumentModels></SupportedInstrumentModels></IviSoftwareModule></IviConfigStore>");
            SeedKey(registry, @"SOFTWARE\IVI", ("IviStandardRootDir", IviRoot));
            // The SFP subkey is named after the panel's executable.
            SeedKey(registry, @"SOFTWARE\IVI\Agilent\AcmeDmm\CurrentVersion\SFP\dmmpanel.exe", ("Description", "DMM panel"), ("InstallDir", "/opt/acme/"), ("Version", "1.2"));
            const string app = @"SOFTWARE\Keysight\ApplicationInformation\AcmeScope";
            SeedKey(registry, app, ("SchemaVersion", "1.0.0.0"), ("Description", "Scope panel"));
            SeedKey(registry, app + @"\ConnectionExpert", ("IsSfp", "True"), ("StartFromInstrumentPane", "True"), ("Label", "Open panel"), ("ToolTip", "Scope"));
            SeedKey(registry, app + @"\ExecutableInformation", ("ExecutableName", "ScopePanel.exe"), ("InstallDir", "/opt/scope/"), ("Version", "3.0"));
            // This key has no values: its name alone gives the supported model.
            SeedKey(registry, app + @"\SupportedInstruments\Acme\SCOPE1");
        }

        // HTTP/1.0 on loopback: suite.xml (the version feed) and drivers.xml (the driver feed).
        private void ServeFeeds()
        {
            // Handles one connection at a time, with no keep-alive, until the listener is stopped.
            while (true)
            {
                TcpClient client;
                try { client = mFeeds.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // The request line "GET /drivers.xml HTTP/1.1" splits into a second token of
                    // "/drivers.xml"; a missing line or token gives "".
                    var path = (reader.ReadLine() ?? "").Split(' ').Skip(1).FirstOrDefault() ?? "";
                    // Header lines are read and discarded up to the blank line, or to the end of
                    // the stream.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    // Any path ending in a feed name matches; every other path gets a 404 with no
                    // body.
                    var body = path.EndsWith("suite.xml") ? SuiteFeed : path.EndsWith("drivers.xml") ? DriverFeed : null;
                    // Content-Length counts UTF-8 bytes, the same encoding used to write the body.
                    var bytes = Encoding.UTF8.GetBytes(body == null ? "HTTP/1.0 404 Not Found\r\n\r\n"
                        : "HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public const string SuiteFeed =
            "<VersionInfo><SupportedVersions>" +
            "<DownloadRecord name=\"default\" version=\"21.2.0.0\" downloadUrl=\"http://127.0.0.1/default\" readmeUrl=\"http://127.0.0.1/default-readme\" />" +
            "<DownloadRecord name=\"lts\" version=\"21.1.5.0\" downloadUrl=\"http://127.0.0.1/lts\" readmeUrl=\"http://127.0.0.1/lts-readme\" />" +
            "</SupportedVersions><SpecificCompatibilities>" +
            "<Compatibility os=\"0.0.0\" bits=\"64\" installedVersion=\"21.1.0.0\" bestVersion=\"default\" />" +
            "<Compatibility os=\"0.0.0\" bits=\"32\" installedVersion=\"21.1.0.0\" bestVersion=\"default\" />" +
            "<Compatibility installedVersion=\"21.1.0.0\" bestVersion=\"lts\" />" +
            "</SpecificCompatibilities></VersionInfo>";

        /// <summary>
        /// The feed lists model dmm100 in lower case while the installed model is DMM100;
        /// IviDriverTests expects the route to report it as DMM100.
        /// </summary>
        public const string DriverFeed =
            "<Drivers><Driver id=\"AcmeDmm\" version=\"4.2\"><Type>IVI-COM</Type><Url>http://127.0.0.1/acmedmm</Url>" +
            "<Description>Acme DMM driver</Description><SupportedInstrumentModels>dmm100,DMM300</SupportedInstrumentModels></Driver></Drivers>";
    }

    /// <summary>
    /// xUnit creates a single ServerFixture for all classes in the "Server" collection and does not
    /// run those classes in parallel with one another.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
