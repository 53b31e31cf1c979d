using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Components.Instruments;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Xunit;

namespace Client.Tests
{
    /// The editors' dialogs: what their views show and what the editors send the server (WPF itself does not run here).
    public class EditorViewTests
    {
        internal sealed class Body : IResponseBody
        {
            private readonly IMetaDictionary mMetadata;

            public Body(IMetaDictionary metadata) => mMetadata = metadata;

            public object Raw => mMetadata;

            public IMetaDictionary GetMetadata() => mMetadata;

            public T GetPropertyValue<T>(string name) => (T)mMetadata[name];
        }

        /// The server's side of an editor dialog: the answer to each route that the dialog loads from, and the device
        /// parameters that a verification sends.
        internal sealed class DialogServer : IApiService
        {
            private readonly IDictionary<string, MetaDictionary> mAnswers;

            public DialogServer(IDictionary<string, MetaDictionary> answers) => mAnswers = answers;

            public IMetaDictionary Verified { get; private set; }

            public void Call(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                CallAsync(apiName, parameters, successCallback, errorCallback, timeout, additional).Wait();
            }

            public Task CallAsync(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null)
            {
                if (apiName == KnownConstants.AceVerifyDeviceManually_Method)
                {
                    Verified = ((IMetaDictionary)parameters).GetMetadata("DeviceParameters");
                    successCallback(new Body(new MetaDictionary { { "VerifyStatus", "Failed" }, { "VerifyDetails", "This device is not present." } }));
                }
                else if (mAnswers.TryGetValue(apiName, out MetaDictionary answer))
                {
                    successCallback(new Body(answer));
                }
                else
                {
                    errorCallback(new Body(new MetaDictionary()));
                }

                return Task.CompletedTask;
            }
        }

        private sealed class NoInterfaces : IInterfaceRepository
        {
            public void Initialize(IEnumerable<RawInterfaceModel> interfaces)
            {
            }

            public IEnumerable<RawInterfaceModel> GetInterfaces() => Enumerable.Empty<RawInterfaceModel>();

            public bool TryGetInterface(string persistentId, out RawInterfaceModel intfc)
            {
                intfc = null;
                return false;
            }

            public bool RemoveInterface(string persistentId) => false;
        }

        /// Verifying a GPIB instrument: the editor, loaded as its dialog window loads it, sends the interface and primary
        /// address chosen in its view under the names the server's GPIB agent reads (not only in the VISA address).
        [Fact]
        public void GpibInstrumentEditorSendsTheChosenInterfaceAndAddress()
        {
            // The GPIB agent's add parameters for an interface GPIB0 and a second one.
            var server = new DialogServer(new Dictionary<string, MetaDictionary> { { KnownConstants.AceGetManualAddParameters_Method, new MetaDictionary {
                { "DeviceParameters", new MetaDictionary {
                    { "GpibAvailableInterfaces", new MetaList { "GPIB0", "GPIB1" } }, { "GpibChosenInterface", "GPIB0" },
                    { "AgentName", "IoAgentGpibUsb" }, { "StaticallyDefined", "True" }, { "RecordType", "ModelDeviceGpib" },
                    { "VisaAddress", "" }, { "DeviceAutoIdentify", "True" }, { "PrimaryAddress", "-1" }, { "SecondaryAddress", "-1" } } } } } });
            var services = new ServiceCollection();
            services.AddLogging();
            services.TryRegisterInstance<IApiService>(server);
            services.TryRegisterInstance<IInterfaceRepository>(new NoInterfaces());
            services.TryAddSingleton<IResourceContainer, DefaultResourceContainer>();
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            var provider = services.BuildServiceProvider();
            provider.GetService<IResourceContainer>().Register(new ResourceManager("ConnectionExpert.Client.Components.Instruments.Properties.Resources", typeof(InstrumentsComponent).Assembly));
            var editor = new GpibInstrumentEditViewModel(provider);
            editor.Initialize(new DeviceModel { DeviceName = "GPIB instrument", AgentName = "IoAgentGpibUsb" });

            editor.LoadedCommand.Execute(null);
            Assert.True(SpinWait.SpinUntil(() => editor.Initialized && editor.AvailableSecondaryAddresses.Any(), 10000), "the editor did not load");
            Assert.Equal(new[] { "GPIB0", "GPIB1" }, editor.AvailableInterfaces);
            editor.SelectedGpibInterface = "GPIB1";
            editor.SelectedPrimaryAddress = editor.AvailablePrimaryAddresses.Single(a => a.Value == "7");
            editor.TestInstrumentCommand.Execute(null);

            Assert.True(SpinWait.SpinUntil(() => server.Verified != null, 10000), "nothing was verified");
            Assert.Equal("GPIB1::7::INSTR", server.Verified.GetString("VisaAddress"));
            Assert.Equal("GPIB1", server.Verified.GetString("GpibChosenInterface"));
            Assert.Equal("7", server.Verified.GetString("PrimaryAddress"));
            Assert.Equal("-1", server.Verified.GetString("SecondaryAddress"));
        }

        /// Adding a LAN instrument by its address: the host typed into the address page reaches the protocol cluster, and
        /// the cluster tells its owner (the LAN editor, which then re-checks whether its dialog's OK can run).
        [Fact]
        public void EnteredLanAddressTellsTheEditor()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            var cluster = new LanAddressClusterViewModel(new LanInstrumentMetadata(), string.Empty);
            var told = new List<string>();
            cluster.NotifyChangeHandler = () => told.Add(cluster.HostnameOrIpAddress);
            var page = new EnterAddressViewModel(services.BuildServiceProvider(), new[] { "TCPIP0" }, new[] { cluster });

            page.HostnameOrIpAddress = "127.0.0.1";

            Assert.Contains("127.0.0.1", told);
        }

        /// Testing the connection on the address page while no protocol cluster is selected tests nothing and leaves the page
        /// not testing.
        [Fact]
        public void LanConnectionTestWithoutASelectedClusterDoesNotStayTesting()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            var page = new EnterAddressViewModel(services.BuildServiceProvider(), new[] { "TCPIP0" }, new LanAddressClusterViewModel[0]);
            page.HostnameOrIpAddress = "127.0.0.1";

            page.ConnectionTest.TestCommand.Execute(null);

            Assert.False(page.ConnectionTest.IsTesting);
        }

        /// The view-model-to-view mapping of ConnectionExpert.Client.Components.Instruments's Generic.xaml: each dialog's view model is mapped, each mapped view
        /// model is a type of the instruments module, its view is a view of the module, and every binding of the view
        /// itself (its item templates aside) names a public property path of the view model.
        [Fact]
        public void EachEditorViewModelIsShownByItsViewAndItsBindingsResolve()
        {
            var source = Path.Combine(RepoRoot(), "ConnectionExpert.Client.Components.Instruments", "src");
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var views = Directory.GetFiles(source, "*.xaml").Select(XElement.Load)
                .Where(v => v.Attribute(x + "Class") != null)
                .ToDictionary(v => v.Attribute(x + "Class").Value.Split('.').Last());
            var assembly = typeof(InstrumentsComponent).Assembly;
            XNamespace module = "clr-namespace:" + typeof(InstrumentsComponent).Namespace;

            var mapped = XElement.Load(Path.Combine(source, "Themes", "Generic.xaml")).Elements()
                .Where(e => e.Name.LocalName == "DataTemplate" && e.Elements().Count() == 1 && e.Elements().Single().Name.Namespace == module)
                .ToDictionary(e => e.Attribute("DataType").Value.Split(':').Last().TrimEnd('}'), e => e.Elements().Single().Name.LocalName);
            // Each editor the client registers for an agent (an interface's or an instrument's Edit), the custom agents'
            // interface editor, the Remove confirmations, the notices and the alias manager has its view.
            var dialogs = new ServiceCollection().RegisterInterfaceEditors().RegisterInstrumentEditors()
                .Where(d => d.ServiceType == typeof(InstrumentEditViewModel)).Select(d => d.ImplementationType.Name)
                .Concat(new[] { nameof(SdiInterfaceViewModel), nameof(ConfirmDeleteInstrumentViewModel), nameof(ConfirmDeleteInterfaceViewModel),
                    nameof(UtilityNotInstalledViewModel), nameof(NotificationViewModel), nameof(AliasManagerViewModel) });
            foreach (var name in dialogs)
                Assert.True(mapped.ContainsKey(name), name + " has no view in Generic.xaml");

            foreach (var pair in mapped)
            {
                var viewModel = assembly.GetType(typeof(InstrumentsComponent).Namespace + "." + pair.Key, true);
                Assert.True(views.ContainsKey(pair.Value), pair.Value + " is no view of the module");
                foreach (var path in Bindings(views[pair.Value]))
                {
                    var type = viewModel;
                    foreach (var name in path.Split('.'))
                    {
                        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                        Assert.True(property != null, pair.Value + ": " + viewModel.Name + " has no " + path);
                        type = property.PropertyType;
                    }
                }
            }
        }

        private sealed class Unreachable : IApiService
        {
            public void Call(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null) => throw new TimeoutException("The server did not answer.");

            public Task CallAsync(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
                int timeout = 5000, IDictionary<string, string> additional = null) => Task.FromException(new TimeoutException("The server did not answer."));
        }

        private sealed class OneInstrument : IRawInstrumentRepository
        {
            public IDictionary<InstrumentKey, RawInstrumentModel> Instruments { get; } = new Dictionary<InstrumentKey, RawInstrumentModel>();
        }

        /// Saving a renamed alias in the alias manager while the server does not answer: the busy indicator goes away
        /// and the manager shows the failure.
        [Fact]
        public void AliasManagerEndsItsBusyStateWhenTheServerDoesNotAnswer()
        {
            var instruments = new OneInstrument();
            var instrument = new RawInstrumentModel { Id = "a", Addresses = { new RawAddressModel { VisaAddress = "TCPIP0::a::inst0::INSTR" } } };
            instruments.Instruments[instrument.GetInstrumentKey()] = instrument;
            var services = new ServiceCollection();
            services.TryRegisterInstance<IApiService>(new Unreachable());
            services.TryRegisterInstance<IRawInstrumentRepository>(instruments);
            services.TryAddSingleton<IBusyIndicateService, DefaultBusyIndicateService>();
            services.AddTransient<NotificationViewModel>();
            var provider = services.BuildServiceProvider();
            var manager = new AliasManagerViewModel(provider);
            manager.Aliases.Add(new AliasViewModel { Source = "scope", SourceAddress = "TCPIP0::a::inst0::INSTR", Name = "scope2", VisaName = "TCPIP0::a::inst0::INSTR" });

            manager.Apply();

            Assert.False(provider.GetService<IBusyIndicateService>().IsBusy);
            Assert.Equal("The server did not answer.", manager.Notification.NotificationText);
        }

        /// The paths of the element's own bindings, leaving out templates and resources (they bind to other objects).
        private static IEnumerable<string> Bindings(XElement element)
        {
            var paths = element.Attributes().Select(a => a.Value).Where(v => v.StartsWith("{Binding "))
                .Select(v => v.Substring(9).Split(',', '}')[0].Trim()).Where(p => p.Length > 0 && !p.Contains("="));
            return paths.Concat(element.Elements()
                .Where(e => !e.Name.LocalName.EndsWith("Template") && !e.Name.LocalName.EndsWith("Resources"))
                .SelectMany(Bindings));
        }

        internal static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Directory.Build.props")) || dir.Name == "tests")
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
