/*
 * Parts of the instruments module that its other files use: the events for edited aliases and
 * custom (SDI) instruments, the custom-view registry, the instrument details handed to custom UI
 * agents, the address list converter, the interface descriptions, the auto-discovery settings form,
 * the notification responder and the 488 option tables.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using Keysight.ConnectionExpert.Public;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>Published when the aliases of an instrument's addresses were changed.</summary>
    public class InstrumentAliasesChangedEvent : PubSubEvent<InstrumentViewModel>
    {
    }

    /// <summary>Published after a custom (SDI) instrument was edited.</summary>
    public class SdiInstrumentEditEvent : PubSubEvent<InstrumentViewModel>
    {
    }

    /// <summary>The custom UI agents' detail views and manual entry views by agent.</summary>
    public class DefaultSdiCustomViewsProvider : ISdiCustomViewsProvider
    {
        /// <summary>
        /// Detail views keyed by agent name; registering a name again replaces the earlier view,
        /// and a null name makes the dictionary indexer throw.
        /// </summary>
        private readonly Dictionary<string, SdiCustomDetailsView> mDetailViews = new Dictionary<string, SdiCustomDetailsView>();
        private readonly Dictionary<string, IProvideManualEntryViews> mEntryViews = new Dictionary<string, IProvideManualEntryViews>();

        /// <summary>
        /// Returns the provider itself so that registrations can be chained, as in
        /// RegisterCustomDetailView(a, v).RegisterManualEntryViews(a, e).
        /// </summary>
        public ISdiCustomViewsProvider RegisterCustomDetailView(string name, SdiCustomDetailsView detailsView)
        {
            mDetailViews[name] = detailsView;
            return this;
        }

        public ISdiCustomViewsProvider RegisterManualEntryViews(string name, IProvideManualEntryViews entry)
        {
            mEntryViews[name] = entry;
            return this;
        }

        /// <summary>
        /// A null or unknown name yields null instead of throwing, so callers must treat null as
        /// "no custom view for this agent".
        /// </summary>
        public SdiCustomDetailsView GetDetailView(string name)
        {
            return name != null && mDetailViews.TryGetValue(name, out var view) ? view : null;
        }

        public IProvideManualEntryViews GetManualEntryViews(string name)
        {
            return name != null && mEntryViews.TryGetValue(name, out var entry) ? entry : null;
        }
    }

    /// <summary>An instrument's properties (and its first address's) as named values for a custom UI agent.</summary>
    internal class CustomUiInstrumentDetails : ICustomUiInstrumentDetails
    {
        private readonly RawInstrumentModel mInstrument;
        /// <summary>
        /// Keys are compared case-insensitively, so GetString("agentname") finds the value stored
        /// under "AgentName".
        /// </summary>
        private readonly Dictionary<string, object> mValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public CustomUiInstrumentDetails(RawInstrumentModel instrument)
        {
            // The first address is added before the instrument, so when both have a property of
            // the same name (for example Id) the instrument's value overwrites the address's. An
            // instrument with no addresses gets FirstOrDefault's null, which Add ignores.
            mInstrument = instrument ?? throw new ArgumentNullException(nameof(instrument));
            Add(instrument.GetAddresses().FirstOrDefault());
            Add(instrument);
        }

        public string Id => mInstrument.Id;

        public string AgentName => mInstrument.AgentName;

        public bool Contains(string name) => mValues.ContainsKey(name);

        /// <summary>
        /// A missing name gives null, but a name stored with a null value goes through
        /// Convert.ToString and gives an empty string instead; Contains is the way to tell the two
        /// apart.
        /// </summary>
        public string GetString(string name) => mValues.TryGetValue(name, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// Missing or unparsable values give 0, so 0 cannot be told apart from an absent value;
        /// with NumberStyles.Integer, "12" gives 12 but "1.5" gives 0.
        /// </summary>
        public int GetInt(string name) => int.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

        /// <summary>
        /// Parsed with the invariant culture and without thousands separators, so "2.5" gives 2.5
        /// while "1,000" fails and gives 0.
        /// </summary>
        public double GetDouble(string name) => double.TryParse(GetString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

        /// <summary>
        /// Only text that bool.TryParse accepts as true, such as "True" or "true", yields true; a
        /// missing or unparsable value yields false.
        /// </summary>
        public bool GetBool(string name) => bool.TryParse(GetString(name), out var value) && value;

        public string[] GetNames() => mValues.Keys.ToArray();

        private void Add(object model)
        {
            if (model == null)
            {
                return;
            }

            // Indexers are skipped because GetValue would need index arguments for them.
            foreach (var property in model.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(model);
                // Only scalar values are kept (strings, value types and nulls), so collections and
                // nested objects do not appear among the names; nulls are still recorded, so
                // Contains returns true for them.
                if (value == null || value is string || value.GetType().IsValueType)
                {
                    mValues[property.Name] = value;
                }
            }
        }
    }

    /// <summary>Shows an instrument's addresses (raw models) as address view models.</summary>
    public class AddressesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a sequence of raw address models converts to null. Each call
            // builds a new collection of new view models, so state held in an earlier set is not
            // carried over when the binding updates.
            var addresses = value as IEnumerable<RawAddressModel>;
            return addresses == null ? null : new ObservableCollection<AddressViewModel>(addresses.Select(a => new AddressViewModel(a)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion only goes one way; a two-way binding that writes back would hit this
            // exception.
            throw new NotSupportedException();
        }
    }

    /// <summary>The description shown for an interface section of the list.</summary>
    public class InterfaceDescriptionViewModel : ViewModel
    {
        /// <summary>
        /// The base description is empty; subclasses such as the LAN one supply text.
        /// </summary>
        public virtual string Description => string.Empty;
    }

    public class LanInterfaceDescriptionViewModel : InterfaceDescriptionViewModel
    {
        public override string Description => SR.GetString("LabelMessageSubnetFound");
    }

    /// <summary>
    /// The settings form for the auto-discovery options of every interface: one entry per interface
    /// editor; accepting saves the entries that were changed.
    /// </summary>
    public class AutoDiscoveryOptionsViewModel : ControlViewModel, ISettingForm
    {
        private readonly IServiceProvider mServiceProvider;
        private AutoDiscoveryOptionViewModel mSelectedOption;

        public AutoDiscoveryOptionsViewModel(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        public ObservableCollection<AutoDiscoveryOptionViewModel> Options { get; } = new ObservableCollection<AutoDiscoveryOptionViewModel>();

        public AutoDiscoveryOptionViewModel SelectedOption
        {
            get { return mSelectedOption; }
            set
            {
                // The event is raised only on a real change, so setting the same option again
                // notifies nothing.
                if (mSelectedOption != value)
                {
                    mSelectedOption = value;
                    OnPropertyChanged(nameof(SelectedOption));
                }
            }
        }

        /// <summary>
        /// Accept is offered only when at least one entry has unsaved changes.
        /// </summary>
        public bool CanAccept()
        {
            return Options.Any(o => o.IsDirty);
        }

        public void Accept(DialogCompletedEventArgs args)
        {
            // The dirty entries are collected before any is accepted and reset, and each is saved
            // through its own interface editor.
            foreach (var option in Options.Where(o => o.IsDirty).ToList())
            {
                option.Intfc.Accept(args);
                option.ResetStatus();
            }
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            // Entries are rebuilt on each load, so earlier editors and their unsaved edits are
            // dropped.
            Options.Clear();
            foreach (var intfc in mServiceProvider.GetService<MyInstrumentListViewModel>().Interfaces)
            {
                var editor = mServiceProvider.GetService<InstrumentEditViewModel>(intfc.AgentName);
                if (editor == null)
                {
                    // Interfaces whose agent has no registered editor get no entry in the form.
                    continue;
                }

                // The editor is pointed at this interface's address and agent before its load
                // command runs, so the loading works on that interface.
                editor.Initialize(new DeviceModel { DeviceName = intfc.VisaAddress, AgentName = intfc.AgentName });
                editor.LoadedCommand.Execute(null);
                Options.Add(new AutoDiscoveryOptionViewModel(editor));
            }

            // Selects the first entry, or null when no interface has an editor.
            SelectedOption = Options.FirstOrDefault();
        }
    }

    /// <summary>Tells the user about instrument drivers the server found updated.</summary>
    public class NotificationMessageResponder
    {
        private readonly IEventAggregator mEventAggregator;
        private readonly INotificationMessageRepository mNotificationMessageRepository;
        /// <summary>
        /// Non-null once subscribed; it serves as the guard that keeps repeated calls from
        /// subscribing twice.
        /// </summary>
        private SubscriptionToken mToken;

        public NotificationMessageResponder(IEventAggregator eventAggregator, INotificationMessageRepository notificationMessageRepository)
        {
            mEventAggregator = eventAggregator;
            mNotificationMessageRepository = notificationMessageRepository;
        }

        public void Initialize()
        {
            if (mToken == null)
            {
                // Each update event adds one message to the repository; three drivers give "3
                // instrument driver(s) updated.", a null driver list counts as 0, and nothing is
                // added when no repository was given.
                mToken = mEventAggregator.GetEvent<IviDriversUpdatedEvent>().Subscribe(drivers =>
                    mNotificationMessageRepository?.Add(new NotificationMessage(
                        string.Format(CultureInfo.CurrentCulture, "{0} instrument driver(s) updated.", drivers?.Count() ?? 0))));
            }
        }
    }

    /// <summary>The 488 option values the GPIB editors offer (IO timeout, parallel-poll time, bus timing).</summary>
    internal static class AgentKeys
    {
        /// <summary>
        /// The values are listed from shortest to longest, after a leading "none" entry.
        /// </summary>
        public static readonly string[] Keysight488TMORange =
        {
            "none", "10 us", "30 us", "100 us", "300 us", "1 ms", "3 ms", "10 ms", "30 ms", "100 ms", "300 ms",
            "1 s", "3 s", "10 s", "30 s", "100 s", "300 s", "1000 s"
        };

        /// <summary>
        /// The values are listed from shortest to longest.
        /// </summary>
        public static readonly string[] Keysight488PPollTimeRange =
        {
            "2 us", "10 us", "30 us", "100 us", "300 us", "1 ms", "3 ms", "10 ms", "30 ms", "100 ms", "300 ms", "1 s"
        };

        /// <summary>
        /// The three values are listed from shortest to longest.
        /// </summary>
        public static readonly string[] Keysight488TimingRange = { "350 ns", "500 ns", "2000 ns" };
    }
}
