/*
 * Runs the Bootstrapper start-up sequence with a test extension and checks what the resulting
 * container and configuration provide. TestBootstrapper overrides each creation step to use a temp
 * folder holding logging.xml and an optional ServerConfigurations.json. TestExtensions supplies
 * AgentsComponent, whose ConfigureServices adds named, enumerable and transient registrations and
 * whose Configure adds one more once the provider exists. The main test checks late resolution,
 * named lookup, the ServiceLocator, configuration binding, the order of startup and shutdown
 * actions, and that log lines reach a log4net MemoryAppender. Separate tests cover a missing
 * settings file and picking a security policy by token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConnectionExpert.Server;
using ConnectionExpert.Server.Components;
using Connectivity.Common;
using log4net.Appender;
using Xunit;

namespace Connectivity.Common.Tests
{
    // Services as the server's components declare them.
    public interface IStore { string Kind { get; } }
    public class CompositeStore : IStore
    {
        /// <summary>
        /// Kept so Kind can resolve the named store when it is read, after the constructor has
        /// registered it.
        /// </summary>
        readonly IServiceProvider mProvider;
        // Like ConnectionExpert.Server.Components.DataStore's CompositeConfigureDataStore: registers the real stores while it is being built.
        public CompositeStore(IServiceProvider provider)
        {
            mProvider = provider;
            // Registers SqliteStore under the name while this store is still being constructed;
            // Kind later reads it back, giving "composite:sqlite".
            provider.GetService<IServiceCollection>().TryAddEnumerableTransient<IStore, SqliteStore>("PrimaryConfigDataManager");
        }
        public string Kind => "composite:" + mProvider.GetService<IStore>("PrimaryConfigDataManager").Kind;
    }
    public class SqliteStore : IStore { public string Kind => "sqlite"; }
    public class RegistryStore : IStore { public string Kind => "registry"; }
    public class StoreUser { public StoreUser(IStore store) { Store = store; } public IStore Store { get; } }

    public interface IAgent { }
    public class LanAgent : IAgent { }
    public class UsbAgent : IAgent { }
    public interface IUpdater { }
    public class Updater : IUpdater { }

    public class Settings { public int BufferTime { get; set; } public string Name { get; set; } }

    public class RecordingAction : IStartupAction
    {
        /// <summary>
        /// Static, so it collects entries from every instance in the process; the main test expects
        /// exactly four, so only one test may run these actions. Writes take a lock on the list.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        readonly string mName;
        /// <summary>
        /// Lower priorities start first.
        /// </summary>
        public RecordingAction(string name, int priority) { mName = name; Priority = priority; }
        public string Name => mName;
        public int Priority { get; }
        public Action<PipelineContext> StartAction => c => { lock (Log) Log.Add("start " + mName); };
        public Action<PipelineContext> ShutdownAction => c => { lock (Log) Log.Add("stop " + mName); };
    }

    public class AgentsComponent : IExtension
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IAgent, LanAgent>("IoAgentTcpip");
            services.TryAddEnumerable<IAgent, UsbAgent>("IoAgentUsb");
            services.TryAddEnumerable<IAgent, UsbAgent>("IoAgentUsb");   // a second Try keeps the first
            // Registered as transient, so each resolution builds a new CompositeStore, which
            // repeats its registration.
            services.TryAddEnumerableTransient<IStore, CompositeStore>();
            // Priority 1000 places this action after First, whose priority is 0.
            services.TryRegisterInstance<IStartupAction>("late", new RecordingAction("late", 1000));
            // This action reads StartupArguments and logs each argument it does not recognise, as
            // the expected log line shows.
            services.TryAddEnumerable<IStartupAction, ProcessArgumentStartupAction>();
        }

        // Like ConnectionExpert.Server.Components.VersionUpdater: registers through the builder after the provider was built.
        public void Configure(IExtensionBuilder builder)
        {
            // The count of 2 depends on the duplicate TryAddEnumerable for IoAgentUsb adding
            // nothing.
            if (builder.ServiceProvider.GetServices<IAgent>().Count() == 2)
            {
                builder.Services.TryRegisterType<IUpdater, Updater>();
            }
        }
    }

    class TestExtensions : IExtensionProvider
    {
        public IEnumerable<Type> GetExtensionTypes() => new[] { typeof(AgentsComponent) };
    }

    // Makes the calls ServerBootstrapper makes, with the folder of settings given by the test.
    class TestBootstrapper : Bootstrapper
    {
        readonly string mFolder;
        public TestBootstrapper(string folder) { mFolder = folder; }
        /// <summary>
        /// Creates a new logger from the provider's factory each time it is read.
        /// </summary>
        public ILogger Logger => Builder.ServiceProvider.GetService<ILoggerFactory>().CreateLogger<TestBootstrapper>();

        protected override void ConfigureLogging()
        {
            // The base class runs first; then log4net is set up from the test folder's file, and
            // the debug and log4net providers are added. The Version line checks that the whole
            // chain works.
            base.ConfigureLogging();
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(mFolder, "logging.xml")));
            var factory = Builder.ServiceProvider.GetService<ILoggerFactory>().AddDebug();
            factory.AddProvider(new Log4NetLoggerProvider());
            Logger.LogInformation("Version: {0}", 42);
        }

        protected override void ConfigureServices(IServiceCollection services)
        {
            // The locator wraps the provider before the base registrations, so
            // ServiceLocator.Current is in place when the components run.
            var serviceLocator = new DefaultServiceLocator(Builder.ServiceProvider);
            ServiceLocator.SetLocatorProvider(() => serviceLocator);
            base.ConfigureServices(services);
        }

        protected override IConfiguration CreateConfiguration()
        {
            // The true argument makes the settings file optional.
            return new ConfigurationBuilder().SetBasePath(mFolder).AddJsonFile("ServerConfigurations.json", true).Build();
        }

        protected override IServiceProvider CreateServiceProvider() => Services.BuildServiceProvider();

        protected override IServiceCollection CreateServiceContainer() => new ServiceCollection();

        protected override IExtensionProvider CreateExtensionProvider() => new TestExtensions();
    }

    public class BootstrapperTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test; xUnit builds one instance for each test and Dispose deletes
        /// the folder.
        /// </summary>
        readonly string mFolder = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));

        public BootstrapperTests()
        {
            Directory.CreateDirectory(mFolder);
            // One MemoryAppender at level ALL on the root, so every message is kept for
            // LoggedLines.
            File.WriteAllText(Path.Combine(mFolder, "logging.xml"),
                "<log4net><appender name='mem' type='log4net.Appender.MemoryAppender'><layout type='log4net.Layout.SimpleLayout'/></appender>" +
                "<root><level value='ALL'/><appender-ref ref='mem'/></root></log4net>");
        }

        public void Dispose() => Directory.Delete(mFolder, true);

        /// <summary>
        /// Single requires exactly one MemoryAppender in the repository of Log4NetAdapter's
        /// assembly.
        /// </summary>
        static string[] LoggedLines() =>
            log4net.LogManager.GetRepository(typeof(Log4NetAdapter).Assembly).GetAppenders().OfType<MemoryAppender>().Single()
                .GetEvents().Select(e => e.RenderedMessage).ToArray();

        [Fact]
        public async System.Threading.Tasks.Task ServerStartUpResolvesLateNamedAndEnumerableRegistrationsAndRunsActionsInOrder()
        {
            // AceApiBufferTime is read as a top-level value, and the InstrumentList section is
            // bound to Settings.
            File.WriteAllText(Path.Combine(mFolder, "ServerConfigurations.json"),
                "{ \"AceApiBufferTime\": 250, \"InstrumentList\": { \"BufferTime\": 7, \"Name\": \"x\" } }");
            var boot = new TestBootstrapper(mFolder);
            boot.Run();
            var sp = boot.Builder.ServiceProvider;

            // Late registrations (after BuildServiceProvider) are seen: the component's Configure,
            // and the stores the composite registers while it is built.
            Assert.IsType<Updater>(sp.GetService<IUpdater>());
            Assert.Equal("composite:sqlite", sp.GetService<StoreUser>().Store.Kind);

            // Names, enumerables, singletons.
            Assert.IsType<LanAgent>(sp.GetService<IAgent>("IoAgentTcpip"));
            Assert.Null(sp.GetService<IAgent>("nothing"));
            Assert.True(sp.IsRegistered<IAgent>("IoAgentUsb"));
            Assert.Same(sp.GetService<IAgent>("IoAgentUsb"), sp.GetServices<IAgent>().Single(a => a is UsbAgent));
            Assert.Same(sp, ServiceLocator.Current.GetService<IServiceProvider>());
            Assert.Same(boot.Builder, ServiceLocator.Current.GetService<IAppBuilder>());
            // Transient, so each request builds a new instance.
            Assert.NotSame(sp.GetService<IStore>(), sp.GetService<IStore>());

            // Settings from the JSON file.
            var configuration = sp.GetService<IConfiguration>();
            Assert.Equal(250, configuration.GetValue<int>("AceApiBufferTime"));
            // A missing key gives back the default passed in.
            Assert.Equal("ServerComponents", configuration.GetValue("InternalExtensionFolder", "ServerComponents"));
            var settings = new Settings();
            configuration.GetSection("InstrumentList").Bind(settings);
            Assert.Equal(7, settings.BufferTime);
            // Values can be set in memory after the file is loaded.
            configuration["DiscoveryServiceName"] = "svc";
            Assert.Equal("svc", configuration.GetValue<string>("DiscoveryServiceName"));

            // Start-up actions run in ascending priority, shut down in reverse order.
            boot.Builder.Properties["StartupArguments"] = new[] { "-bogus" };
            // Added after the build; its priority of 0 puts it ahead of "late".
            boot.Builder.Services.TryAddEnumerable<IStartupAction, First>();
            await boot.Builder.UseStartupActions().RunStartupActions();
            await boot.Builder.UseShutdownActions().RunShutdownActions();
            Assert.Equal(new[] { "start first", "start late", "stop late", "stop first" }, RecordingAction.Log);

            // Log lines reached log4net through the server's provider, formatted.
            var lines = LoggedLines();
            Assert.Contains("Version: 42", lines);
            Assert.Contains("Ignoring '-bogus' service startup command because it was unrecognised.", lines);
        }

        public class First : RecordingAction { public First() : base("first", 0) { } }

        [Fact]
        public void AbsentOptionalSettingsFileGivesDefaultsAndAbsentRequiredOneFails()
        {
            // With the folder missing and the file optional, the configuration is empty and every
            // read gives its default.
            var configuration = new ConfigurationBuilder().SetBasePath(Path.Combine(mFolder, "missing")).AddJsonFile("ServerConfigurations.json", true).Build();
            Assert.Equal(0, configuration.GetValue<int>("AceApiBufferTime"));
            Assert.True(configuration.GetValue("ApplicationUtilities.FlushAfterWriteToLogFile", true));
            // A required missing file throws while it is being added, before Build is called.
            Assert.Throws<FileNotFoundException>(() => new ConfigurationBuilder().SetBasePath(mFolder).AddJsonFile("ServerConfigurations.json", false));
        }

        [Fact]
        public void SecurityPolicyIsChosenByTokenWithTheCustomPolicyAsFallback()
        {
            var services = new ServiceCollection();
            // Built before the registrations below, so the policy sees registrations added
            // afterwards, as with the late registrations in the start-up test.
            var sp = services.BuildServiceProvider();
            services.AddLogging();
            // The accepting policy is registered under the token name, and the rejecting one under
            // CustomPolicyKey as the fallback.
            services.TryAddEnumerableTransient<ExtensionSecurityPolicy, AcceptPolicy>("7a01cdb2a9131f73");
            services.TryAddEnumerableTransient(typeof(ExtensionSecurityPolicy), typeof(RejectPolicy), "CustomPolicyKey");
            var policy = new CompositeSecurityPolicy { ServiceProvider = sp };
            Assert.True(policy.IsValid("asm", "7a01cdb2a9131f73"));
            // An empty token, or one with no registered policy, falls back to the custom policy,
            // which rejects.
            Assert.False(policy.IsValid("asm", ""));
            Assert.False(policy.IsValid("asm", "0000000000000000"));
        }

        public class AcceptPolicy : ExtensionSecurityPolicy { public override bool IsValid(params object[] p) => true; }
        public class RejectPolicy : ExtensionSecurityPolicy { public override bool IsValid(params object[] p) => false; }
    }
}
