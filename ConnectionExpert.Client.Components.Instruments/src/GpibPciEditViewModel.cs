/*
 * Backs the editor for a GPIB-PCI interface and is the base class for the USB/GPIB editor, which
 * overrides the name, header, help topic and system-controller visibility. LoadContent awaits the
 * base load, then copies GpibInstrumentMetadata fields into properties. It then fills the address,
 * interface-id and logical-unit lists, initialises the shared Option488ViewModel with this
 * instance as its model provider, and sets the auto-poll explanation, the header and the radio
 * notifications in that order. The three auto-poll radio choices are not stored themselves: they
 * are read from the AutoPolling and AutoPollingOverride flags. SaveChanges writes the flags back,
 * then saves the 488 options.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class GpibPciEditViewModel : InstrumentEditViewModel, IGpibModelProvider
    {
        #region Constructor

        public GpibPciEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            // LoadContent and SaveChanges call this view model without a null check, so the
            // provider must supply an Option488ViewModel.
            mOption488ViewModel = serviceProvider.GetService<Option488ViewModel>();

            // Matches the "GPIB" prefix tested by IsEditMode, so a freshly built instance already
            // reports edit mode.
            DeviceName = "GPIB-PCI interface";
            AgentName = "IoAgentGpibPci";
        }

        #endregion

        #region Public properties

        public ObservableCollection<int> AvailableLus { get; } = new ObservableCollection<int>();

        public ObservableCollection<int> AvailableGpibPrimaryAddresses { get; } =
            new ObservableCollection<int>();

        /// <summary>
        /// Each of these lists is copied once from the matching AgentKeys range when the instance
        /// is created and is not refilled by LoadContent.
        /// </summary>
        public ObservableCollection<string> AvailableAgilent488PPollTimeValues { get; } =
            new ObservableCollection<string>(AgentKeys.Keysight488PPollTimeRange);

        public ObservableCollection<string> AvailableAgilent488TimingValues { get; } =
            new ObservableCollection<string>(AgentKeys.Keysight488TimingRange);

        public ObservableCollection<string> AvailableAgilent488TMOValues { get; } =
            new ObservableCollection<string>(AgentKeys.Keysight488TMORange);

        /// <summary>
        /// Created lazily and cached. Running it reruns the full load through OnLoad. No
        /// can-execute delegate is passed to the command.
        /// </summary>
        public ICommand ContextChangedCommand
        {
            get
            {
                if (mContextChangedCommand == null)
                {
                    mContextChangedCommand = new DelegateCommand(
                        () => { OnLoad(); });
                    mContextChangedCommand.TrySetCommandName(nameof(GpibPciEditViewModel) + "_ContextChangedCommand");
                }

                return mContextChangedCommand;
            }
        }

        /// <summary>
        /// Hands the model to Option488ViewModel through the provider interface. The as cast yields
        /// null if Model is not GPIB metadata.
        /// </summary>
        GpibInstrumentMetadata IGpibModelProvider.Model => Model as GpibInstrumentMetadata;

        private GpibInstrumentMetadata GpibModel => Model as GpibInstrumentMetadata;

        public string InterfaceModelNumber
        {
            get { return mInterfaceModelNumber; }
            set
            {
                if (mInterfaceModelNumber != value)
                {
                    mInterfaceModelNumber = value;
                    OnPropertyChanged(nameof(InterfaceModelNumber));
                }
            }
        }

        public string InterfaceSerialNumber
        {
            get { return mInterfaceSerialNumber; }
            set
            {
                if (mInterfaceSerialNumber != value)
                {
                    mInterfaceSerialNumber = value;
                    OnPropertyChanged(nameof(InterfaceSerialNumber));
                }
            }
        }

        public Option488ViewModel Option488ViewModel => mOption488ViewModel;

        public bool IsSystemController
        {
            get { return mIsSystemController; }
            set
            {
                if (mIsSystemController != value)
                {
                    mIsSystemController = value;
                    OnPropertyChanged(nameof(IsSystemController));
                }
            }
        }

        /// <summary>
        /// Virtual so a derived editor can hide the system-controller option. The USB/GPIB editor
        /// returns false.
        /// </summary>
        public virtual bool IsSystemControllerVisible => true;

        public bool AutoDiscover
        {
            get { return mAutoDiscover; }
            set
            {
                if (mAutoDiscover != value)
                {
                    mAutoDiscover = value;
                    OnPropertyChanged(nameof(AutoDiscover));
                }
            }
        }

        public bool NeverAutoPoll
        {
            // The three radio properties map the two flags as follows: Never when the override is
            // set and polling is off, Always when both are set, and Default whenever the override
            // is clear.
            get { return AutoPollingOverride && !AutoPolling; }
            set
            {
                // Only true is acted on, so the false sent by a radio button being cleared changes
                // nothing. All three radio properties are raised because any change of the flags
                // moves every one of them.
                if (value)
                {
                    AutoPolling = false;
                    AutoPollingOverride = true;
                    OnPropertyChanged(nameof(NeverAutoPoll));
                    OnPropertyChanged(nameof(AlwaysAutoPoll));
                    OnPropertyChanged(nameof(UseDefaultAutoPollSetting));
                }
            }
        }

        public bool AlwaysAutoPoll
        {
            get { return AutoPollingOverride && AutoPolling; }
            set
            {
                if (value)
                {
                    AutoPolling = true;
                    AutoPollingOverride = true;
                    OnPropertyChanged(nameof(NeverAutoPoll));
                    OnPropertyChanged(nameof(AlwaysAutoPoll));
                    OnPropertyChanged(nameof(UseDefaultAutoPollSetting));
                }
            }
        }

        public bool UseDefaultAutoPollSetting
        {
            get { return !AutoPollingOverride; }
            set
            {
                if (value)
                {
                    // Choosing the default clears the override and also resets AutoPolling to
                    // true, so a later switch to an explicit choice starts from polling on.
                    AutoPolling = true;
                    AutoPollingOverride = false;
                    OnPropertyChanged(nameof(NeverAutoPoll));
                    OnPropertyChanged(nameof(AlwaysAutoPoll));
                    OnPropertyChanged(nameof(UseDefaultAutoPollSetting));
                }
            }
        }

        public bool AutoPolling
        {
            get { return mAutoPolling; }
            set
            {
                if (mAutoPolling != value)
                {
                    mAutoPolling = value;
                    OnPropertyChanged(nameof(AutoPolling));
                    // The message is refreshed only when the flag really changes, so setting the
                    // same value leaves AutoPollMessage as it was.
                    UpdateAutoPollMessage();
                }
            }
        }

        public bool AutoPollingOverride
        {
            get { return mAutoPollingOverride; }
            set
            {
                if (mAutoPollingOverride != value)
                {
                    mAutoPollingOverride = value;
                    OnPropertyChanged(nameof(AutoPollingOverride));
                    UpdateAutoPollMessage();
                }
            }
        }

        public string AutoPollExplanation
        {
            get { return mAutoPollExplanation; }
            set
            {
                if (mAutoPollExplanation != value)
                {
                    mAutoPollExplanation = value;
                    OnPropertyChanged(nameof(AutoPollExplanation));
                }
            }
        }

        public string AutoPollMessage
        {
            get { return mAutoPollMessage; }
            set
            {
                if (mAutoPollMessage != value)
                {
                    mAutoPollMessage = value;
                    OnPropertyChanged(nameof(AutoPollMessage));
                }
            }
        }

        private void UpdateAutoPollMessage()
        {
            // Maps the two flags to a label. Both set gives the always label, override with
            // polling off gives the do-not-poll label, and a clear override gives the conditional
            // label whatever AutoPolling holds.
            if (AutoPollingOverride && AutoPolling)
                AutoPollMessage = SR.GetString("LabelAlwaysAutoPoll");
            else
                if (AutoPollingOverride && !AutoPolling)
                AutoPollMessage = SR.GetString("LabelDoNotAutoPoll");
            else
                    if (!AutoPollingOverride)
                AutoPollMessage = SR.GetString("LabelConditionAutoPoll");
            else
                AutoPollMessage = string.Empty;
        }

        /// <summary>
        /// Kept as an int, matching the model's BusAddr and the used-address entries, so it is
        /// compared without string conversion.
        /// </summary>
        public int PrimaryAddress
        {
            get { return mPrimaryAddress; }
            set
            {
                if (mPrimaryAddress != value)
                {
                    mPrimaryAddress = value;
                    OnPropertyChanged(nameof(PrimaryAddress));
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value that indicates whether the io adapter is exclusively locked by the specified instrument.
        /// </summary>
        public bool IsLocked
        {
            get { return mIsLocked; }
            set
            {
                if (mIsLocked != value)
                {
                    mIsLocked = value;
                    OnPropertyChanged(nameof(IsLocked));
                }
            }
        }

        /// <summary>
        /// Starts as true from its field initialiser. LoadContent reads it after
        /// Option488ViewModel.Initialize to choose the auto-poll explanation.
        /// </summary>
        public bool DefaultAutoPollState
        {
            get { return mDefaultAutoPollState; }
            set
            {
                if (mDefaultAutoPollState != value)
                {
                    mDefaultAutoPollState = value;
                    OnPropertyChanged(nameof(DefaultAutoPollState));
                }
            }
        }

        #endregion

        #region Public functions

        /// <summary>
        /// The base load must finish before GpibModel and the inherited id and unit lists are used.
        /// </summary>
        protected override async Task LoadContent()
        {
            // let base load first
            await base.LoadContent();

            // gpib pci settings
            IsSystemController = GpibModel.SysCtl;
            AutoDiscover = GpibModel.VisaAutoConfig;
            AutoPolling = GpibModel.AutoPollForDevices;
            // Setting the flags directly raises AutoPolling and AutoPollingOverride only. The
            // three radio properties are refreshed at the end by UpdateStates.
            AutoPollingOverride = GpibModel.ExplicitUserAutoPollOverride;
            PrimaryAddress = GpibModel.BusAddr;
            IsLocked = GpibModel.LockedByInstrument;

            InterfaceModelNumber = GpibModel.InterfaceModelNumber;
            InterfaceSerialNumber = GpibModel.InterfaceSerialNumber;

            
            // generate available primary address
            Enumerable.Range(InstrumentConsts.MinGpibAddressRange, InstrumentConsts.MaxGpibAddressCount).ForEach(x => AvailableGpibPrimaryAddresses.Add(x));

            // remove unavailble ones
            if (GpibModel.UsedAddressesOnThisInterface != null)
                foreach (var item in GpibModel.UsedAddressesOnThisInterface)
                {
                    var address = item[0];
                    var used = item[1];
                    // The interface's own bus address is kept in the list even when it appears
                    // among the used addresses. Example: BusAddr 3 with entries starting 3 and 9
                    // removes only 9.
                    if (address != GpibModel.BusAddr)
                        AvailableGpibPrimaryAddresses.Remove(address);
                }

            // used interface ids            
            var usedIds = await ApiService.GetAllUsedInterfaceIdsAsync();

            // load VISA interface ids
            GenerateAvailableInterfaceList("GPIB", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, usedIds.VisaIds, VisaInterfaceId).ForEach(x => AvailableVisaIds.Add(x));

            GenerateAvailableInterfaceList("gpib", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, usedIds.SiclIds, SiclInterfaceId).ForEach(x => AvailableSiclIds.Add(x));

            // get available logical units
            var usedLus = await ApiService.GetUsedLusAsync();

            // generate list
            GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit).ForEach(x => AvailableLus.Add(x));

            // load up 488 view model
            await Option488ViewModel.Initialize(this);

            // No explanation is shown when the user has overridden polling. Otherwise the text
            // follows DefaultAutoPollState. This class sets the explanation only here, so it
            // reflects the loaded flags, not later radio choices.
            if (AutoPollingOverride)
                AutoPollExplanation = string.Empty;
            else
                if (DefaultAutoPollState)
                AutoPollExplanation = ResourceProvider.GetString("Mitigation_GpibAutoScanEnabled_UiMsg");
            else
                AutoPollExplanation = ResourceProvider.GetString("Mitigation_GpibAutoScanDisabled_UiMsg");

            // generate new header
            GenerateHeader();

            // Needed because the flag setters called above do not notify the Never, Always and
            // Default properties the radios bind to.
            UpdateStates();
        }

        /// <summary>
        /// Virtual so the USB/GPIB editor can supply its own header keys. In view mode the header
        /// is left untouched.
        /// </summary>
        protected virtual void GenerateHeader()
        {
            if (InViewMode == false)
            {
                if (IsEditMode())
                    Header = ResourceProvider.GetString("HeaderGpibPciEdit");
                else
                    Header = ResourceProvider.GetString("HeaderGpibPci");
            }
        }
        
        /// <summary>
        /// Save changes
        /// </summary>
        protected override async Task SaveChanges()
        {
            await base.SaveChanges();

            // The model is updated after the base save completes and before the 488 options are
            // saved, so Option488ViewModel sees these values through the provider.
            GpibModel.BusAddr = PrimaryAddress;
            GpibModel.SysCtl = IsSystemController;
            GpibModel.VisaAutoConfig = AutoDiscover;
            GpibModel.AutoPollForDevices = AutoPolling;
            GpibModel.ExplicitUserAutoPollOverride = AutoPollingOverride;

            // save options 488
            await Option488ViewModel.SaveChanges(this);
        }

        /// <summary>
        ///     Load the model.
        /// </summary>
        /// <returns> The model. </returns>
        protected override InstrumentMetadata LoadRawModel()
        {
            // Loads the model as GpibInstrumentMetadata, which GpibModel and the provider
            // interface then cast Model back to.
            return GetModel<GpibInstrumentMetadata>();
        }

        #endregion

        #region Public overrides

        public override bool IsEditMode()
        {
            // Edit mode is inferred only from the DeviceName prefix, which the constructor and
            // OnModelChanged both set.
            return DeviceName.StartsWith("GPIB");
        }

        /// <summary>
        /// Raises all three radio properties together, since they are derived from the same two
        /// flags.
        /// </summary>
        private void UpdateStates()
        {
            OnPropertyChanged(nameof(NeverAutoPoll));
            OnPropertyChanged(nameof(AlwaysAutoPoll));
            OnPropertyChanged(nameof(UseDefaultAutoPollSetting));
        }

        /// <summary>
        /// Update the view model
        /// </summary>
        /// <param name="model"></param>
        protected override void OnModelChanged(InstrumentMetadata model)
        {
            // convert model to a GPIB instrument model
            model.As<GpibInstrumentMetadata>();

            // update the device name to reflect the IO adapter's unique VISA information.
            DeviceName = "GPIB-PCI interface".Combine(" ").Combine(model.VisaName);

            // perform the rest of the load
            OnLoad();
        }

        /// <summary>
        /// Get the help topic.
        /// </summary>
        /// <returns>The help topic.</returns>
        public override string GetHelpTopic()
        {
            // Unlike GenerateHeader, this test uses the inherited IsEdit member rather than
            // IsEditMode.
            if (IsEdit) return "GpibPciIntfc";
            return null;
        }


        #endregion

        #region Private members

        /// <summary>
        /// Resolved once in the constructor and reused for both initialising and saving the 488
        /// options.
        /// </summary>
        private Option488ViewModel mOption488ViewModel;
        private bool mIsSystemController;
        private bool mAutoDiscover;
        private bool mAutoPolling;
        private bool mAutoPollingOverride;
        private bool mIsLocked;
        private string mAutoPollExplanation;
        private string mAutoPollMessage;
        private string mInterfaceModelNumber;
        private string mInterfaceSerialNumber;
        private int mPrimaryAddress;
        /// <summary>
        /// Initialised to true, so the enabled explanation is chosen unless the value is changed
        /// before LoadContent reads it.
        /// </summary>
        private bool mDefaultAutoPollState = true;
        private ICommand mContextChangedCommand;

        #endregion
    }
}
