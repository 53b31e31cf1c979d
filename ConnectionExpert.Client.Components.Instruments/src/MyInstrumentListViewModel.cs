/*
 * The instrument list (the client's main screen): the interfaces the server knows, each with the
 * instruments whose addresses lie on it. Loading asks the server for the interfaces, the device types
 * that can be added by hand (the add devices menu shows them), the VISA options and the instruments,
 * then starts the driver repository; afterwards the list follows the repositories' change events
 * (instruments, interfaces, address states, drivers, aliases).
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using Microsoft.Practices.Prism.PubSubEvents;

    public class MyInstrumentListViewModel : ControlViewModel
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly IApiService mApiService;
        private readonly IConfiguration mConfiguration;
        private readonly ILogger mLogger;
        /// <summary>
        /// Refilled on every LoadAsync and read by ShowAddableDevices and
        /// GetManuallyUpdateInstrumentDevice.
        /// </summary>
        private readonly List<DeviceModel> mManualDevices = new List<DeviceModel>();
        /// <summary>
        /// Starts as an empty model, so instruments added before LoadAsync has fetched the options
        /// still get a value for UpdateFriendlyName.
        /// </summary>
        private VisaOptionModel mVisaOptions = new VisaOptionModel();
        private ViewModel mSelectedItem;

        public MyInstrumentListViewModel(IServiceProvider serviceProvider, IApiService apiService, IEventAggregator eventAggregator,
            IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            // The provider is checked here because every handler and loading step resolves its
            // repositories through it.
            mServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            mApiService = apiService;
            mConfiguration = configuration;
            mLogger = loggerFactory.CreateLogger<MyInstrumentListViewModel>();

            // The handlers run on the UI thread because they change Interfaces and the instrument
            // collections the view shows.
            eventAggregator.GetEvent<InstrumentsAddedEvent>().Subscribe(AddInstruments, ThreadOption.UIThread);
            eventAggregator.GetEvent<InstrumentsUpdatedEvent>().Subscribe(UpdateInstruments, ThreadOption.UIThread);
            eventAggregator.GetEvent<InstrumentsDeletedEvent>().Subscribe(DeleteInstruments, ThreadOption.UIThread);
            // The payload is ignored and the interfaces are fetched again from the server. That
            // reload only adds interfaces and rebinds discovery info; removals arrive through
            // InterfaceDeletedEvent below.
            eventAggregator.GetEvent<InterfacesChangedEvent>().Subscribe(async models => await LoadInterfacesAsync(), ThreadOption.UIThread);
            eventAggregator.GetEvent<InterfaceDeletedEvent>().Subscribe(intfc => Interfaces.Remove(intfc), ThreadOption.UIThread);
            eventAggregator.GetEvent<AddressesStatusChangedEvent>().Subscribe(UpdateAddressStatus, ThreadOption.UIThread);
            // The drivers are applied to a snapshot of every instrument currently on any
            // interface.
            eventAggregator.GetEvent<IviDriversUpdatedEvent>().Subscribe(
                drivers => AllInstruments().ForEach(i => drivers.UpdateInstrumentDrivers(i)), ThreadOption.UIThread);
            eventAggregator.GetEvent<InstrumentAliasesChangedEvent>().Subscribe(instrument =>
            {
                // The primary alias is looked up again before the headers are rebuilt.
                instrument.UpdatePrimaryAlias(mServiceProvider.GetService<IAliasRepository>());
                instrument.UpdateHeaders();
            }, ThreadOption.UIThread);
        }

        public ObservableCollection<InterfaceViewModel> Interfaces { get; } = new ObservableCollection<InterfaceViewModel>();

        public ViewModel SelectedItem
        {
            get { return mSelectedItem; }
            set
            {
                // The change is raised only when the new value is a different object.
                if (mSelectedItem != value)
                {
                    mSelectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>Loads the list from the server.</summary>
        public async Task LoadAsync()
        {
            try
            {
                // Cleared before the refill so that repeated loads do not duplicate entries.
                mManualDevices.Clear();
                mManualDevices.AddRange(await mApiService.GetManuallyAddableDeviceInformationAsync());
                // Must run after mManualDevices is filled, because menu visibility is matched
                // against it.
                ShowAddableDevices();
                // The options are fetched before the instruments because AddInstruments passes
                // them to UpdateFriendlyName.
                mVisaOptions = await mApiService.GetVisOptionsAsync();
                // The interfaces must exist before the instruments are added; otherwise
                // FindInterface returns null and each instrument is kept only in the raw
                // repository.
                await LoadInterfacesAsync();
                AddInstruments(await mApiService.GetInstrumentsAsync(mConfiguration, mLogger));

                // The drivers arrive later, published by the server after this request.
                var drivers = mServiceProvider.GetService<IDriversRepository>();
                // The Initialized flag keeps later loads from initializing the repository and
                // requesting the drivers again.
                if (drivers != null && !drivers.Initialized)
                {
                    drivers.Initialize();
                    await mApiService.RequestIviDrivers();
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the remaining steps. For example, if fetching the interfaces
                // fails, no instruments are added and the drivers are not requested.
                mLogger.LogError("Loading the instrument list failed: {0}", ex.Message);
            }
        }

        /// <summary>The instrument device types of the io-agent that the server adds by hand.</summary>
        public IEnumerable<DeviceModel> GetManuallyUpdateInstrumentDevice(string agentName)
        {
            // The agent name comparison is case-sensitive, and the result is a copied list.
            return mManualDevices.Where(d => d.AgentName == agentName && d.IsInstrument).ToList();
        }

        /// <summary>Selects the first instrument of the model, if the list has one.</summary>
        public bool TrySelect(string model)
        {
            // An empty or null model never matches. Otherwise the first instrument in interface
            // order whose model matches, ignoring case, is selected.
            var instrument = Interfaces.SelectMany(i => i.Instruments)
                .FirstOrDefault(i => !string.IsNullOrEmpty(model) && string.Equals(i.Model, model, StringComparison.OrdinalIgnoreCase));
            if (instrument == null)
            {
                return false;
            }

            SelectedItem = instrument;
            return true;
        }

        public void CollapseAll()
        {
            // The IsExpended flag of every interface is cleared; ExpandAll sets it.
            Interfaces.ForEach(i => i.IsExpended = false);
        }

        public void ExpandAll()
        {
            Interfaces.ForEach(i => i.IsExpended = true);
        }

        /// <summary>
        /// Exceptions from loading are caught and logged inside LoadAsync, so they do not escape
        /// this handler.
        /// </summary>
        protected override async void OnLoad()
        {
            base.OnLoad();
            await LoadAsync();
        }

        /// <summary>Shows each child of the add devices menu whose device (AgentName + DeviceName) the server adds by hand, to run with it.</summary>
        private void ShowAddableDevices()
        {
            // Without the repository or the descriptor the loop has no children and nothing
            // changes.
            var menu = mServiceProvider.GetService<ICommandDescriptorRepository>()?.GetDescriptor("Instrs_AddDevices");
            foreach (var child in menu?.Children ?? Enumerable.Empty<CommandDescriptor>())
            {
                // A child matches when its Name equals AgentName followed by DeviceName; for
                // example, agent "A" with device "B" matches the child named "AB". The matched
                // DeviceModel is kept in Tag, and a child with no match is hidden.
                child.Tag = mManualDevices.FirstOrDefault(d => d.AgentName + d.DeviceName == child.Name);
                child.IsVisible = child.Tag != null;
            }
        }

        private async Task LoadInterfacesAsync()
        {
            // Materialized because the list is both handed to the repository and walked below.
            var interfaces = (await mApiService.GetInterfacesAsync()).ToList();
            mServiceProvider.GetService<IInterfaceRepository>()?.Initialize(interfaces);
            var discoveryInfo = mServiceProvider.GetService<IInterfaceDiscoveryInfoRepository>();
            foreach (var model in interfaces)
            {
                // Matched by PersistentId, so an interface already shown keeps its view model and
                // is not bound to the new model.
                var intfc = Interfaces.FirstOrDefault(i => i.PersistentId == model.PersistentId);
                if (intfc == null)
                {
                    intfc = mServiceProvider.GetService<InterfaceViewModel>().BindModel(model);
                    Interfaces.Add(intfc);
                }

                if (discoveryInfo != null)
                {
                    // Discovery info is bound on every load, for new and existing interfaces
                    // alike.
                    intfc.BindDiscoveryInfo(discoveryInfo);
                }
            }
        }

        /// <summary>Keeps the instruments in the raw instrument repository, which the other views read, and shows them on their interfaces.</summary>
        private void AddInstruments(IEnumerable<RawInstrumentModel> instruments)
        {
            // Old entries with the same keys are removed first, so adding replaces them. This lets
            // the same method handle updates.
            DeleteInstruments(instruments);
            var translation = mServiceProvider.GetService<IAgentDeviceTranslation>();
            var tooltips = mServiceProvider.GetService<ITooltipService>();
            var drivers = mServiceProvider.GetService<IDriversRepository>();
            var repository = mServiceProvider.GetService<IRawInstrumentRepository>();
            foreach (var instrument in instruments)
            {
                // Stored by key even when no interface is found, so the repository can hold
                // instruments that the list does not show.
                repository.Instruments[instrument.GetInstrumentKey()] = instrument;
                var intfc = FindInterface(instrument);
                if (intfc == null)
                {
                    continue;
                }

                // LAN instruments get a LanInstrumentViewModel and all others an
                // InstrumentViewModel; both pass through the same binding chain.
                var vm = (instrument.IsLan ? mServiceProvider.GetService<LanInstrumentViewModel>() : mServiceProvider.GetService<InstrumentViewModel>())
                    .BindModel(instrument, instrument.GetAddresses())
                    .UpdateIconPath()
                    .UpdateFriendlyName(translation, mVisaOptions)
                    .UpdateHeaders();
                if (tooltips != null)
                {
                    vm.UpdateTooltip(tooltips);
                }

                if (drivers != null)
                {
                    drivers.UpdateInstrumentDrivers(vm);
                }

                intfc.Instruments.Add(vm);
            }
        }

        private void UpdateInstruments(IEnumerable<RawInstrumentModel> instruments)
        {
            // An update removes and recreates the view model, so the updated instrument moves to
            // the end of its interface's list.
            AddInstruments(instruments);
        }

        private void DeleteInstruments(IEnumerable<RawInstrumentModel> instruments)
        {
            // The set drops duplicate keys, and the keys are also used to match shown view models
            // below.
            var keys = new HashSet<InstrumentKey>(instruments.Select(i => i.GetInstrumentKey()));
            keys.ForEach(key => mServiceProvider.GetService<IRawInstrumentRepository>().Instruments.Remove(key));
            foreach (var intfc in Interfaces)
            {
                // Copied with ToList so that removing does not change the collection being
                // enumerated; view models without an instrument model are left alone.
                foreach (var vm in intfc.Instruments.Where(i => i.GetInstrumentModel() != null && keys.Contains(i.GetInstrumentModel().GetInstrumentKey())).ToList())
                {
                    intfc.Instruments.Remove(vm);
                }
            }
        }

        private IEnumerable<InstrumentViewModel> AllInstruments()
        {
            // A copied list, so callers can walk it while the collections change.
            return Interfaces.SelectMany(i => i.Instruments).ToList();
        }

        /// <summary>Shows the new display state of the addresses on the instruments that have them.</summary>
        private void UpdateAddressStatus(IEnumerable<RawAddressModel> addresses)
        {
            foreach (var changed in addresses)
            {
                // Every instrument is scanned for each changed address; each match gets the new
                // DisplayState on all its addresses with that id, then a status refresh.
                foreach (var instrument in AllInstruments().Where(i => i.Addresses.Any(a => a.PersistentId == changed.PersistentId)))
                {
                    instrument.Addresses.Where(a => a.PersistentId == changed.PersistentId).ForEach(a => a.DisplayState = changed.DisplayState);
                    instrument.UpdateStatus();
                }
            }
        }

        /// <summary>The interface of the instrument: the one its first address lies on (TCPIP0 for LAN instruments without one).</summary>
        private InterfaceViewModel FindInterface(RawInstrumentModel instrument)
        {
            var parent = instrument.GetParentVisaName();
            // The parent VISA name is compared ignoring case. A LAN instrument whose parent
            // matches no interface falls back to TCPIP0. Any other unmatched instrument gets null,
            // and AddInstruments then skips it.
            return Interfaces.FirstOrDefault(i => string.Equals(i.VisaAddress, parent, StringComparison.OrdinalIgnoreCase))
                ?? (instrument.IsLan ? Interfaces.FirstOrDefault(i => string.Equals(i.VisaAddress, "TCPIP0", StringComparison.OrdinalIgnoreCase)) : null);
        }
    }
}
