/*
 * Runs the dialog for adding or editing a LAN instrument, which offers either a list of discovered
 * instruments or a set of manually entered addresses. LoadContent gathers the TCPIP interface ids,
 * chooses the parent interface, builds the discovered-list and enter-address child view models,
 * and picks which of them is selected first. In edit mode SetEditingInstrument has to be called
 * before LoadContent, because building the entered clusters throws when no instrument is set.
 * Accept saves, then either marks the chosen discovered instruments as favorite and sticky and
 * publishes them, or deletes stale connections and adds or updates each selected address through
 * the API service while a busy indicator is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class LanInstrumentEditViewModel : InstrumentEditViewModel
    {
        /// <summary>
        /// Interface ids returned by the API are kept only when they start with this prefix,
        /// compared ignoring case, so "tcpip1" is kept too.
        /// </summary>
        private const string LanInterfaceFilter = "TCPIP";
        /// <summary>
        /// When this is the selected parent interface, the discovered list is enabled and selected
        /// by default when adding; when it is the parent VISA name passed to Initialize, deleting
        /// addresses also clears their favorite setting.
        /// </summary>
        private const string DefaultLanInterfaceVisaAddress = "TCPIP0";
        private bool mIsDiscoveredListEnabled;
        private IServiceProvider mServiceProvider;
        private DiscoveredListViewModel mDiscoveredList;
        private EnterAddressViewModel mEnterAddress;
        private ViewModel mCurrentSelection;
        private IEventAggregator mEventAggregator;
        /// <summary>
        /// Set by Initialize from the device model's parent VISA name; when empty in add mode, the
        /// first available interface id is used instead.
        /// </summary>
        private string mParentVisaAddress= string.Empty;
        /// <summary>
        /// Instrument being edited, supplied by SetEditingInstrument; its addresses seed the
        /// entered clusters and are the candidates for deletion on Accept.
        /// </summary>
        private InstrumentViewModel mEditingInstrument;
        public LanInstrumentEditViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            mServiceProvider = serviceProvider;
            mEventAggregator = mServiceProvider.GetService<IEventAggregator>();

            AgentName = "IoAgentTcpip";
            DeviceName = "LAN instrument";
            AutoSize = true;
        }

        /// <summary>
        /// Typed view of the base Model; it backs the web UI address, the accept comparison and the
        /// add-mode cluster.
        /// </summary>
        private LanInstrumentMetadata LanInstrumentModel
        {
            get
            {
                return this.Model.As<LanInstrumentMetadata>();
            }
        }
        public bool IsDiscoveredListEnabled
        {
            get
            {
                return this.mIsDiscoveredListEnabled;
            }

            set
            {
                if (this.mIsDiscoveredListEnabled != value)
                {
                    this.mIsDiscoveredListEnabled = value;
                    this.OnPropertyChanged("IsDiscoveredListEnabled");
                }
            }
        }

        public DiscoveredListViewModel DiscoveredList { get { return mDiscoveredList; } }

        public EnterAddressViewModel EnterAddress { get { return mEnterAddress; } }

        /// <summary>
        /// Raises the change notification on every assignment, even when the same view model is
        /// assigned again.
        /// </summary>
        public ViewModel CurrentSelection
        {
            get { return mCurrentSelection; }
            set
            {
                mCurrentSelection = value;
                OnPropertyChanged("CurrentSelection");
            }
        }

        protected override InstrumentMetadata LoadRawModel()
        {
            return this.GetModel<LanInstrumentMetadata>();
        }

        /// <summary>
        /// Keeps the parent VISA name so that InitializeDefaultParentVisaAddress can use it later
        /// in add mode.
        /// </summary>
        public override InstrumentEditViewModel Initialize(DeviceModel model)
        {
            base.Initialize(model);
            mParentVisaAddress = model.ParentVisaName;
            
            return this;
        }

        /// <summary>
        /// The command opens the model's stored IP address when it has one; otherwise it opens the
        /// first cluster's host, falling back to the enter-address host. It can execute only when
        /// the enter-address host is non-empty, and that field is read when the check runs, so it
        /// must already be assigned by LoadContent.
        /// </summary>
        private ICommand GetWebUiCommand()
        {
            return new DelegateCommand(
                () =>
                {
                    string rawIp = EnterAddress.Clusters.FirstOrDefault()?.HostnameOrIpAddress;
                    if (String.IsNullOrEmpty(rawIp))
                    {
                        rawIp = EnterAddress.HostnameOrIpAddress;
                    }

                    InstrumentViewModelExtensions.ShowWebUi(string.IsNullOrEmpty(LanInstrumentModel.TcpipIpAddressString) ? rawIp : LanInstrumentModel.TcpipIpAddressString);
                },
                () => !string.IsNullOrEmpty(mEnterAddress.HostnameOrIpAddress));
        }

        protected override async Task LoadContent()
        {
            await base.LoadContent();

            // Only ids starting with TCPIP are added to AvailableVisaIds, and this happens before
            // InitializeDefaultParentVisaAddress, which in add mode may fall back to the first of
            // them.
            IEnumerable<string> lanVisaIds = ((await ApiService.GetAllUsedInterfaceIdsAsync()).VisaIds);
            lanVisaIds.Where(visa => visa.StartsWith(LanInterfaceFilter, System.StringComparison.InvariantCultureIgnoreCase))
                    .ForEach(visa =>
                    {
                        AvailableVisaIds.Add(visa);
                    });
            string interfaceVisaId = InitializeDefaultParentVisaAddress();
            // An empty property name raises change notification for every property of this view
            // model, so edits in either child refresh all bindings.
            Action notifyChangedHandler = () =>
            {
                OnPropertyChanged(string.Empty);
            };
            
            mDiscoveredList = new DiscoveredListViewModel(mServiceProvider) {NotifyChangeHandler = notifyChangedHandler };
            // In edit mode this queries the API once for each address of the editing instrument
            // before the enter-address view model can be built.
            IEnumerable<LanAddressClusterViewModel> enteredProtocols = await GenerateEnteredProtocols();

            mEnterAddress = new EnterAddressViewModel(
                this.ServiceProvider, 
                AvailableVisaIds,
                enteredProtocols)
                { 
                    InstrumentModel = LanInstrumentModel,
                    IsEditing = IsEdit,
                    SelectionParentInterface = interfaceVisaId,
                    WebUiCommand = GetWebUiCommand(),
                    NotifyChangeHandler = notifyChangedHandler
                };

            // Must run after mEnterAddress is assigned, because IsDefaultLanInterface reads its
            // selected parent interface and returns false while it is null.
            DecideDefaultSelection();

            if (IsEditMode())
            {
                Header = ResourceProvider.GetString("HeaderEditLanInstrument");
            }
            else
            {
                Header = ResourceProvider.GetString("HeaderAddLanDevice");
            }

            // The discovered list is never enabled while editing; when adding, it is enabled only
            // when the parent interface is TCPIP0.
            this.IsDiscoveredListEnabled = !this.IsEdit ? IsDefaultLanInterface() : false;
        }

        /// <summary>
        /// In edit mode the model's own interface id wins; in add mode the Initialize value is
        /// used, or the first available TCPIP id when that value is empty.
        /// </summary>
        private string InitializeDefaultParentVisaAddress()
        {
            string interfaceVisaId = string.Empty;

            if (IsEdit)
            {
                interfaceVisaId = this.LanInstrumentModel.VisaInterfaceId;
            }
            else
            {
                interfaceVisaId = string.IsNullOrEmpty(mParentVisaAddress) ? AvailableVisaIds.FirstOrDefault() : mParentVisaAddress;
            }

            return interfaceVisaId;
        }

        /// <summary>
        /// In edit mode each address of the editing instrument becomes a raw view model, and these
        /// are grouped into clusters keyed by address. In add mode a single cluster wraps the
        /// current model with an empty key.
        /// </summary>
        async Task<IEnumerable<LanAddressClusterViewModel>> GenerateEnteredProtocols()
        {
            Action notificationHandler = () => 
            {
                this.OnPropertyChanged(string.Empty);
            };

            IEnumerable<LanAddressClusterViewModel> enteredProtocols = Enumerable.Empty<LanAddressClusterViewModel>();
            if (IsEdit)
            {
                if (mEditingInstrument == null)
                {
                    throw new ArgumentNullException(nameof(mEditingInstrument));
                }

                List<RawLanAddressViewModel> currentModel = new List<RawLanAddressViewModel>();
                foreach (var address in mEditingInstrument.Addresses)
                {
                    // The query string joins the device label and the address's VISA address with
                    // Combine; the returned parameters are converted into per-address metadata.
                    string visaAddress = "LAN instrument".Combine(" ").Combine(address.VisaAddress);

                    IMetaDictionary extraParameters = await ApiService.GetManualEditParameters("IoAgentTcpip", visaAddress);
                    LanInstrumentMetadata addressMetaData = extraParameters.ConvertTo<LanInstrumentMetadata>();

                    var rawViewModel = new RawLanAddressViewModel(addressMetaData);
                    rawViewModel.Id = address.PersistentId;
                    rawViewModel.IsSelected = address.FavoriteConnection;
                    // The description shows the IP address when known and otherwise the host name
                    // or IP text.
                    rawViewModel.Description = !string.IsNullOrEmpty(rawViewModel.IpAddress) ? rawViewModel.IpAddress : rawViewModel.HostnameOrIpAddress;
                    currentModel.Add(rawViewModel);
                }

                // Addresses are grouped by IP when set, else by host text, so two connections that
                // resolve to the same IP land in one cluster.
                var groupeds = currentModel.GroupBy(address =>
                    {
                        return string.IsNullOrEmpty(address.IpAddress) ? address.HostnameOrIpAddress : address.IpAddress;
                    });

                List<LanAddressClusterViewModel> lanClusterModels = new List<LanAddressClusterViewModel>();

                foreach (var group in groupeds)
                {
                    string groupKey = group.Key;
                    IEnumerable<RawLanAddressViewModel> groupedItem = from g in @group
                                                                      select g;

                    // A group from GroupBy always has at least one item, so the cluster takes the
                    // first item's model; LanInstrumentModel is only a fallback.
                    LanAddressClusterViewModel clusterModel = new LanAddressClusterViewModel(groupedItem.Any() ? groupedItem.FirstOrDefault().Model : LanInstrumentModel, groupKey, groupedItem)
                    {
                        NotifyChangeHandler = notificationHandler
                    };

                    lanClusterModels.Add(clusterModel);
                }

                enteredProtocols = lanClusterModels.ToArray();
            }
            else
            {
                LanInstrumentMetadata currentModel = LanInstrumentModel;
                // The add-mode cluster starts with no raw addresses and an empty key, so the user
                // types the host.
                LanAddressClusterViewModel clusterModel = new LanAddressClusterViewModel(currentModel,string.Empty, null)
                {
                    NotifyChangeHandler = notificationHandler
                };

                enteredProtocols = new[]{ clusterModel };
            }

            return enteredProtocols;
        }

        /// <summary>
        /// Editing always shows the entered addresses; adding shows the discovered list only for
        /// the TCPIP0 interface.
        /// </summary>
        private void DecideDefaultSelection()
        {
            if (IsEdit)
            {
                CurrentSelection = EnterAddress;
                return;
            }

            if (IsDefaultLanInterface())
            {
                CurrentSelection = DiscoveredList;
            }
            else
            {
                CurrentSelection = EnterAddress;
            }
        }

        private bool IsDefaultLanInterface()
        {
            return mEnterAddress?.SelectionParentInterface == DefaultLanInterfaceVisaAddress;
        }

        /// <summary>
        /// Returns false when nothing is selected.
        /// </summary>
        public override bool CanAccept()
        {
            bool isValidInfo = false;

            if (CurrentSelection != null)
            {
                if (CurrentSelection is DiscoveredListViewModel)
                {
                    // Discovered mode needs at least one selected instrument, and each selected
                    // instrument must have at least one selected LAN address.
                    var selectedKeysights = DiscoveredList.DiscoveredInstruments.Where(i => i.IsSelected);
                    isValidInfo = selectedKeysights != null && selectedKeysights.Any()
                                && selectedKeysights.All(x => x.LanAddresses.Any(a => a.IsSelected) == true);
                }
                else
                {
                    // Entered mode rejects any cluster with an empty host, any that fails IsValid
                    // and any that reports an error; all three must be clear.
                    bool isEntered = EnterAddress.Clusters.Any(c => string.IsNullOrEmpty(c.HostnameOrIpAddress));
                    bool addressChanged = EnterAddress.Clusters.Any(c => !c.IsValid());
                    bool hasError = EnterAddress.Clusters.Any(c => c.HasError());
                    isValidInfo = !isEntered && !addressChanged && !hasError;
                }
            }

            return isValidInfo;
        }

        /// <summary>
        /// The changes are measured against the model before SaveChanges is awaited, and they
        /// decide whether the old connections are replaced entirely or only pruned.
        /// </summary>
        public override async void Accept(DialogCompletedEventArgs args)
        {
            if (string.IsNullOrEmpty(DeviceName) || Model == null)
            {
                return;
            }

            bool visaInterfaceChanged = LanInstrumentModel.VisaInterfaceId != mEnterAddress.SelectionParentInterface;
            // The IP string takes precedence over the host name as the original address.
            string initialIp = !string.IsNullOrEmpty(LanInstrumentModel.TcpipIpAddressString) ? LanInstrumentModel.TcpipIpAddressString : LanInstrumentModel.TcpipHostName;
            // Anything up to and including the first '@' is dropped: for "abc@scope1", atIndex is
            // 3 and Substring(4, 6) gives "scope1".
            int atIndex = initialIp.IndexOf("@");
            if (atIndex != -1)
            {
                initialIp = initialIp.Substring(atIndex + 1, initialIp.Length - atIndex - 1);
            }
            // True when no cluster still carries the original host, that is, when the user typed a
            // different address.
            bool addressChanged = !mEnterAddress.Clusters.Select(x => x.HostnameOrIpAddress).Contains(initialIp);
            await SaveChanges();

            if (CurrentSelection is DiscoveredListViewModel)
            {
                await AddDiscoveredInstruments();
            }
            else
            {
                RawLanAddressViewModel[] selectedAddresses = mEnterAddress.GetSelectedAddresses().ToArray();
                IEnumerable<RawAddressModel> deletedAddress = Enumerable.Empty<RawAddressModel>();
                // When the address or the interface changed, selected addresses in edit mode get a
                // fresh identity, and every existing address of the editing instrument is deleted.
                if (addressChanged || visaInterfaceChanged)
                {
                    foreach (var address in selectedAddresses)
                    {
                        if (IsEdit)
                        {
                            ResetRawModelStatus(address.Model);
                        }
                    }

                    deletedAddress = mEditingInstrument == null ? Enumerable.Empty<RawAddressModel>() : mEditingInstrument.Addresses.ToArray();
                }
                else
                {
                    // Otherwise only addresses that were removed or whose VISA address changed are
                    // deleted, and that happens only in edit mode.
                    deletedAddress = IsEditMode() ? GetDeletedInstruments(selectedAddresses) : Enumerable.Empty<RawAddressModel>();
                }

                await UpdateEnterAddressInstruments(selectedAddresses, deletedAddress);
            }
        }

        /// <summary>
        /// A new persistent id detaches the address from the connection being deleted, and the
        /// cleared identity fields and "None" details source drop the old instrument's data.
        /// </summary>
        private static void ResetRawModelStatus(LanInstrumentMetadata model)
        {
            model.PersistentId = Guid.NewGuid().ToString();
            model.Model = string.Empty;
            model.Manufacturer = string.Empty;
            model.SerialNumber = string.Empty;
            model.Firmware = string.Empty;
            model.TcpipDetailsSource = "None";
        }

        /// <summary>
        /// For each selected instrument, its favorite addresses are marked favorite and then
        /// sticky. IsFavorite is true only if both calls return true, and the added event is
        /// published for all instruments whatever the outcome.
        /// </summary>
        private async Task AddDiscoveredInstruments()
        {
            IEnumerable<RawInstrumentModel> instruments = DiscoveredList.GetSelectedInstruments();
            foreach (RawInstrumentModel instrument in instruments)
            {
                var address = instrument.GetAddresses();
                IEnumerable<string> addressesIds = address.Where(a => a.FavoriteConnection).Select(a => a.PersistentId);

                bool favSuccess = await ApiService.ChangeAddressesFavoriteSettingAsync(instrument.Id, addressesIds, true);
                bool makeStickySuccess = await ApiService.MakeAddressesSticky(addressesIds);

                instrument.IsFavorite = favSuccess && makeStickySuccess;
            }

            OnDiscoveredInstrumentsAdded(instruments);
        }

        private async Task UpdateEnterAddressInstruments(IEnumerable<RawLanAddressViewModel> addresses, IEnumerable<RawAddressModel> deletes)
        {
            ShowBusyIndicator();

            if (deletes.Count() > 0)
            {
                // Without an editing instrument or its id, the key is empty and nothing is
                // deleted.
                string instrumentKey = mEditingInstrument?.GetInstrumentModel().Id;
                if (!string.IsNullOrEmpty(instrumentKey))
                {
                    foreach (RawAddressModel delete in deletes)
                    {
                        // The favorite check runs for every deleted address, and when it holds,
                        // the favorite setting is cleared for all deleted ids at once before this
                        // connection is deleted.
                        var deleteAddressStat = await ApiService.GetInstrumentInFavSettings(instrumentKey);
                        // The check compares the parent VISA name captured by Initialize, not the
                        // interface selected in the dialog.
                        if (deleteAddressStat.Result && mParentVisaAddress == DefaultLanInterfaceVisaAddress)
                        {
                            await ApiService.ChangeAddressesFavoriteSettingAsync(instrumentKey, deletes.Select(d => d.PersistentId), false);
                            OnDiscoveredInstrumentsRemoved();
                        }

                        await ApiService.DeleteConnection(delete.PersistentId);
                    }
                }
            }

            List<OperationSession> sessionList = new List<OperationSession>();
            foreach (var address in addresses)
            {
                // Each address is bound to the selected parent interface before its host name is
                // resolved; an empty lookup keeps the existing host values.
                InterfaceRepositoryExtensions.UpdateInterface(mServiceProvider.GetService<IInterfaceRepository>(), address.Model, mEnterAddress.SelectionParentInterface);
                string ip = await ApiService.GetHostNameAsync(address.Model.VisaAddress);
                address.Model.Hostname = String.IsNullOrEmpty(ip) ? address.Model.Hostname : ip;
                address.Model.TcpipHostName = String.IsNullOrEmpty(ip) ? address.Model.TcpipHostName : ip;
                // Sessions are collected and then awaited together, and the progress callback
                // refreshes the busy text until they finish.
                var session = await ApiService.AddOrUpdateManualDevice(AgentName, DeviceName, address.Model);
                sessionList.Add(session);
            }

            await ApiService.WaitSessionsFinished(sessionList, session => UpdateBusyIndicatorStatus(GetBusyIndicatorStatus()), CancellationToken.None, 200);
            HideBusyIndicator();
        }

        /// <summary>
        /// Each existing address of the editing instrument is matched to a selected address by
        /// persistent id. An address with no match is deleted; a match whose VISA address differs
        /// also deletes the old address and gives the new one a fresh identity.
        /// </summary>
        private IEnumerable<RawAddressModel> GetDeletedInstruments(IEnumerable<RawLanAddressViewModel> addresses)
        {
            List<RawAddressModel> result = new List<RawAddressModel>();
            if (mEditingInstrument != null)
            {
                foreach (var address in mEditingInstrument.Addresses)
                {
                    var matched = FindMatching(addresses, address);
                    if (matched == null)
                    {
                        result.Add(address);
                        continue;
                    }

                    if (matched.Model.VisaAddress != address.VisaAddress)
                    {
                        result.Add(address);
                        ResetRawModelStatus(matched.Model);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first selected address whose Id equals the stored address's persistent id,
        /// or null when none does.
        /// </summary>
        static RawLanAddressViewModel FindMatching(IEnumerable<RawLanAddressViewModel> addresses, RawAddressModel a)
        {
            var currentAdded = addresses.Where(existed => existed.Id == a.PersistentId);
            return currentAdded.FirstOrDefault();
        }

        /// <summary>
        /// Membership tests by persistent id, one for view models and one for stored address
        /// models.
        /// </summary>
        static bool Contains(IEnumerable<RawLanAddressViewModel> addresses, RawAddressModel a)
        {
            var currentAdded = addresses.Where(existed => existed.Id == a.PersistentId);
            return currentAdded.FirstOrDefault() != null;
        }

        static bool Contains(IEnumerable<RawAddressModel> addresses, RawAddressModel a)
        {
            var currentAdded = addresses.Where(existed => existed.PersistentId == a.PersistentId);
            return currentAdded.FirstOrDefault() != null;
        }

        /// <summary>
        /// Must be called before LoadContent in edit mode; null is rejected here, so the later null
        /// check in GenerateEnteredProtocols only fires when this was never called.
        /// </summary>
        public void SetEditingInstrument(InstrumentViewModel editing)
        {
            if (editing == null)
            {
                throw new ArgumentNullException(nameof(editing));
            }

            mEditingInstrument = editing;
        }

        private void OnDiscoveredInstrumentsAdded(IEnumerable<RawInstrumentModel> instruments)
        {
            mEventAggregator.GetEvent<AddDiscoveredInstrumentsEvent>().Publish(instruments);
        }

        private void OnDiscoveredInstrumentsUpdated(IEnumerable<RawInstrumentModel> instruments)
        {
            mEventAggregator.GetEvent<UpdateDiscoveredInstrumentsEvent>().Publish(instruments);
        }

        /// <summary>
        /// Publishes the editing instrument's model, so it is reached only when an editing
        /// instrument is set, as the caller's key check ensures.
        /// </summary>
        private void OnDiscoveredInstrumentsRemoved()
        {
            mEventAggregator.GetEvent<RemoveDiscoveredInstrumentEvent>().Publish(new[] { mEditingInstrument.GetInstrumentModel() });
        }

        /// <summary>
        /// Produces "EditingDevice" or "AddingDevice" with no space, and this text becomes the busy
        /// indicator status.
        /// </summary>
        private string GetBusyIndicatorStatus()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(IsEditMode() ? "Editing" : "Adding").Append("Device");

            return builder.ToString();
        }

        /// <summary>
        /// The help topic follows IsEdit, while the header and busy text use IsEditMode.
        /// </summary>
        public override string GetHelpTopic()
        {
            if (IsEdit)
            {
                return "LanInstr_Edit";
            }
            return "LanInstr_Add";
        }
    }
}
