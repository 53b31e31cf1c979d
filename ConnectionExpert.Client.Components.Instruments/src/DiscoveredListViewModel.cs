using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Represents the list view for discovered instruments in a LAN environment, providing functionality for filtering, sorting, and selecting instruments.
    /// </summary>
    /// <remarks>The <see cref="DiscoveredListViewModel"/> class is responsible for managing the collection of discovered LAN instruments,
    /// 
    /// exposing filtering and sorting capabilities, and allowing users to select instruments. It integrates with services to load instruments
    /// and their metadata asynchronously, ensuring a responsive user experience. The class also provides properties for filtering and retrieving
    /// selected instruments, making it suitable for scenarios where dynamic data presentation is required.</remarks>
    public class DiscoveredListViewModel : NotifyChangeViewModel
    {
        private IServiceProvider mServiceProvider;
        private ObservableCollection<LanInstrumentViewModel> mDiscoveredInstruments = new ObservableCollection<LanInstrumentViewModel>();
        private IAgentDeviceTranslation mTranslationService;
        private IRawInstrumentRepository mInstrumentRepository;
        private IApiService mApiService;
        private ICollectionView mCollectionView;
        private string mFilter = string.Empty;

        public DiscoveredListViewModel(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
            mApiService = mServiceProvider.GetService<IApiService>();
            mInstrumentRepository = serviceProvider.GetService<IRawInstrumentRepository>();
            mTranslationService = serviceProvider.GetService<IAgentDeviceTranslation>();
            LoadDiscoveredInstruments();
            mCollectionView = CollectionViewSource.GetDefaultView(DiscoveredInstruments);
            mCollectionView.SortDescriptions.Add(new SortDescription("Model", ListSortDirection.Ascending));
            if (mCollectionView.CanFilter)
            {
                mCollectionView.Filter = FilterLanInstruments;
            }
        }

        /// <summary>
        /// Gets or sets the action that is invoked when a change notification occurs.
        /// </summary>
        /// <remarks>This property allows you to specify a custom action that will be executed whenever a
        /// change is notified. Assigning a new action will invoke it for all items that are instances of <see
        /// cref="LanInstrumentViewModel"/> within the <see cref="DiscoveredInstruments"/> collection.</remarks>
        public override Action NotifyChangeHandler
        {
            get
            {
                return base.NotifyChangeHandler;
            }

            set
            {
                base.NotifyChangeHandler = value;
                DiscoveredInstruments.ForEach(i => i.NotifyChangedHandler = NotifyChangeHandler);
            }
        }

        /// <summary>
        /// Gets or sets the filter string used to refine the collection view.
        /// </summary>
        /// <remarks>Setting this property updates the filter and refreshes the associated collection view
        /// if it is not null. The filter is applied to the items in the collection view, allowing for dynamic data
        /// presentation based on user input.</remarks>
        public string Filter
        {
            get
            {
                return mFilter;
            }

            set
            {
                if (mFilter != value)
                {
                    mFilter = value;
                    OnPropertyChanged(nameof(Filter));

                    if (mCollectionView != null)
                    {
                        mCollectionView.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the collection of discovered LAN instruments.
        /// </summary>
        public ObservableCollection<LanInstrumentViewModel> DiscoveredInstruments => mDiscoveredInstruments;

        /// <summary>
        /// Retrieves a collection of raw instrument models for the instruments that are currently selected.
        /// </summary>
        /// <remarks>This method filters the available instruments to include only those that are
        /// selected. For each selected instrument, it processes the associated addresses and constructs a raw
        /// instrument model. The returned collection can be used for further processing or analysis of the selected
        /// instruments.</remarks>
        /// <returns>An enumerable collection of <see cref="RawInstrumentModel"/> objects representing the selected instruments.
        /// If no instruments are selected, the collection will be empty.</returns>
        public IEnumerable<RawInstrumentModel> GetSelectedInstruments()
        {
            return DiscoveredInstruments.Where(instr => instr.IsSelected).Select(instr =>
            {
                var addrs = instr.LanAddresses.Select(a =>
                {
                    var m = a.Model;
                    m.FavoriteConnection = a.IsSelected;
                    return m;
                });
                var models = new List<RawAddressModel>();
                models.AddRange(addrs);
                var instrumentModel = instr.GetInstrumentModel();
                instrumentModel.UpdateAddresses(models);
                return instrumentModel;
            });
        }

        private async void LoadDiscoveredInstruments()
        {
            var visaOption = await mApiService.GetVisOptionsAsync();
            var instruments = mInstrumentRepository.GetInstruments().Where(instrument => instrument.AgentName == "IoAgentTcpip"
                                                                                            && (!instrument.IsFavorite || (instrument.IsFavorite && !instrument.Addresses.Any(x => x.FavoriteConnection)))
                                                                                            && instrument.Addresses.Count > 0
                                                                                            && instrument.Status == ElementDisplayState.Available.ToString());
            foreach (var instrument in instruments)
            {
                await instrument.UpdateIconPathAsync(mApiService);
                var lanInstrument = mServiceProvider.GetService<LanInstrumentViewModel>()
                                                    .BindModel(instrument, instrument.GetAddresses())
                                                    .UpdateIconPath()
                                                    .UpdateFriendlyName(mTranslationService, visaOption)
                                                    .UpdateHeaders()
                                                    .As<LanInstrumentViewModel>();
                lanInstrument.NotifyChangedHandler = NotifyChangeHandler;
                DiscoveredInstruments.Add(lanInstrument);
            }
        }

        private bool FilterLanInstruments(object obj)
        {
            var result = false;
            var ins = obj.As<LanInstrumentViewModel>();
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;
            if (ins != null)
            {
                if (!string.IsNullOrEmpty(Filter))
                {
                    if (ins.Manufacturer.IndexOf(Filter, comparison) >= 0
                        || ins.Model.IndexOf(Filter, comparison) >= 0
                        || ins.SerialNumber.IndexOf(Filter, comparison) >= 0
                        || ins.Firmware.IndexOf(Filter, comparison) >= 0
                        || ins.FriendlyAddress.IndexOf(Filter, comparison) >= 0)
                    {
                        result = true;
                    }
                }
                else
                {
                    result = true;
                }
            }
            return result;
        }
    }
}
