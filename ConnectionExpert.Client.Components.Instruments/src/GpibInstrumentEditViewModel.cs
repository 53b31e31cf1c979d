/*
 * Backs the dialog for adding or editing an instrument reached through a GPIB interface.
 * LoadContent fills the interface list and two address lists, then pre-selects the values stored
 * in the GpibInstrumentMetadata model. The bound properties then hold the user's choices.
 * SaveChanges writes those choices back into the model and hands the model and the chosen
 * interface to the interface repository. GenerateVisaAddress builds an address string from the
 * same selections, while CanAccept and IsEditMode decide whether OK is enabled and which header is
 * shown.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Overrides the InstrumentEditViewModel hooks for loading, saving, address building,
    /// acceptance and help with GPIB-specific behaviour.
    /// </summary>
    public class GpibInstrumentEditViewModel : InstrumentEditViewModel
    {
        // The value used when indicating to the driver that there is no secondary address.
        private const int DefaultInvalidSecondaryAddress = -1;
        private SelectableViewModel<string> mSelectedPrimaryAddress;
        private SelectableViewModel<string> mSelectedSecondaryAddress;
        /// <summary>
        /// The three lists are readonly and exposed directly, so LoadContent adds to the same
        /// instances the view is bound to rather than replacing them.
        /// </summary>
        private readonly ObservableCollection<string> mAvailableInterfaces = new ObservableCollection<string>();
        private readonly ObservableCollection<SelectableViewModel<string>> mAvailablePrimaryAddresses = new ObservableCollection<SelectableViewModel<string>>();
        private readonly ObservableCollection<SelectableViewModel<string>> mAvailableSecondaryAddresses = new ObservableCollection<SelectableViewModel<string>>();
        private Microsoft.Practices.Prism.PubSubEvents.IEventAggregator mEventAggregator;
        private IBusyIndicateService mBusyIndicateService;
        private bool mIsAddMode;
        private bool mAutoIdentify;
        private string mSelectedGpibInterface;


        /// <summary>
        /// DeviceName gets the same text that IsEditMode compares against, so a new instance
        /// reports add mode until DeviceName is changed.
        /// </summary>
        public GpibInstrumentEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            mEventAggregator = serviceProvider.GetService<Microsoft.Practices.Prism.PubSubEvents.IEventAggregator>();
            mBusyIndicateService = serviceProvider.GetService<IBusyIndicateService>();

            DeviceName = "GPIB instrument";
            AgentName = "IoAgentGpibUsb";
        }

        /// <summary>
        /// Each setter in this class raises its change notification only when the value actually
        /// differs, so assigning the current value again notifies nothing.
        /// </summary>
        public bool IsAddMode
        {
            get
            {
                return mIsAddMode;
            }
            set
            {
                if (mIsAddMode != value)
                {
                    mIsAddMode = value;
                    OnPropertyChanged("IsAddMode");
                }
            }
        }

        public string SelectedGpibInterface
        {
            get
            {
                return mSelectedGpibInterface;
            }
            set
            {
                if (mSelectedGpibInterface != value)
                {
                    mSelectedGpibInterface = value;
                    OnPropertyChanged("SelectedGpibInterface");
                }
            }
        }

        public SelectableViewModel<string> SelectedPrimaryAddress
        {
            get
            {
                return mSelectedPrimaryAddress;
            }
            set
            {
                if (mSelectedPrimaryAddress != value)
                {
                    mSelectedPrimaryAddress = value;
                    OnPropertyChanged("SelectedPrimaryAddress");
                }
            }
        }

        public SelectableViewModel<string> SelectedSecondaryAddress
        {
            get
            {
                return mSelectedSecondaryAddress;
            }
            set
            {
                if (mSelectedSecondaryAddress != value)
                {
                    mSelectedSecondaryAddress = value;
                    OnPropertyChanged("SelectedSecondaryAddress");
                }
            }
        }

        public ObservableCollection<string> AvailableInterfaces
        {
            get
            {
                return mAvailableInterfaces;
            }
        }

        public ObservableCollection<SelectableViewModel<string>> AvailablePrimaryAddresses
        {
            get
            {
                return mAvailablePrimaryAddresses;
            }
        }

        public ObservableCollection<SelectableViewModel<string>> AvailableSecondaryAddresses
        {
            get
            {
                return mAvailableSecondaryAddresses;
            }
        }

        public bool AutoIdentify
        {
            get
            {
                return mAutoIdentify;
            }
            set
            {
                if (mAutoIdentify != value)
                {
                    mAutoIdentify = value;
                    OnPropertyChanged("AutoIdentify");
                }
            }
        }

        /// <summary>
        /// This is null when Model is of another type, and every member that reads through it would
        /// then throw NullReferenceException.
        /// </summary>
        private GpibInstrumentMetadata GpibModel
        {
            get
            {
                return this.Model as GpibInstrumentMetadata;
            }
        }

        public string InterfaceModelNumber
        {
            get { return GpibModel.InterfaceModelNumber; }
        }

        public string InterfaceSerialNumber
        {
            get { return GpibModel.InterfaceSerialNumber; }
        }

        protected override async Task SaveChanges()
        {
            await base.SaveChanges();

            // Push the user's auto identify selection down into the model.
            GpibModel.AutoIdentify = AutoIdentify;
            // The chosen interface and addresses, under the names the server reads them by.
            GpibModel.GpibChosenInterface = SelectedGpibInterface;
            // The null-conditional access stores null in the model when nothing is selected,
            // instead of throwing.
            GpibModel.PrimaryAddress = SelectedPrimaryAddress?.Value;
            GpibModel.SecondaryAddress = SelectedSecondaryAddress?.Value;

            // This runs after the model fields are assigned, so it receives the model already
            // carrying the new selections.
            this.ServiceProvider.GetService<IInterfaceRepository>().UpdateInterface(this.Model, this.SelectedGpibInterface);
        }

        protected override async Task LoadContent()
        {
            await base.LoadContent();

            // Get the auto identify value
            AutoIdentify = GpibModel.AutoIdentify;

            // Get list of address interfaces.
            GpibModel.GpibAvailableInterfaces?.ForEach(x => AvailableInterfaces.Add(x));
            // The stored interface is assigned as given and is not checked against
            // AvailableInterfaces.
            SelectedGpibInterface = GpibModel.GpibChosenInterface;


            // Get primary addresses
            for (int i = 0; i <= 30; i++)
            {
                // Value and DisplayValue are both the number as text, giving 31 entries for 0 to
                // 30. Pre-selection matches the model's PrimaryAddress by string equality: a
                // stored "5" selects the sixth entry, and a missing or unmatched value leaves the
                // selection null.
                AvailablePrimaryAddresses.Add(new SelectableViewModel<string>() { Value = i.ToString(), DisplayValue = i.ToString() });
            }

            // Pre-select...
            SelectedPrimaryAddress = AvailablePrimaryAddresses.FirstOrDefault(x => x.Value == GpibModel.PrimaryAddress);

            // Get secondary addresses.
            mAvailableSecondaryAddresses.Add(new SelectableViewModel<string>() { Value = DefaultInvalidSecondaryAddress.ToString(), DisplayValue = ResourceProvider.GetString("ValueNone") });

            // The none entry with Value "-1" was added first, so it sits at index 0 ahead of 0 to
            // 30, giving 32 entries.
            for (int i = 0; i <= 30; i++)
            {
                mAvailableSecondaryAddresses.Add(new SelectableViewModel<string>() { Value = i.ToString(), DisplayValue = i.ToString() });
            }

            // Pre-select...
            SelectedSecondaryAddress = AvailableSecondaryAddresses.FirstOrDefault(x => x.Value == GpibModel.SecondaryAddress);

            // A missing or unmatched stored secondary address falls back to index 0, which is the
            // none entry.
            if (SelectedSecondaryAddress == null)
            {
                SelectedSecondaryAddress = AvailableSecondaryAddresses.FirstOrDefault();
            }

            // IsAddMode is the negation of IsEditMode at load time, and the header below is chosen
            // by the same test.
            IsAddMode = !IsEditMode();

            if (IsEditMode())
            {
                this.Header = ResourceProvider.GetString("HeaderGpibAddEdit");
            }
            else
            {
                this.Header = ResourceProvider.GetString("HeaderGpibAdd");
            }
        }

        /// <summary>
        /// The selections are joined with "::" and "::INSTR" is appended. For example, interface
        /// GPIB0 with primary 5 and secondary 3 gives GPIB0::5::3::INSTR.
        /// </summary>
        protected override string GenerateVisaAddress()
        {
            StringBuilder visaAddress = new StringBuilder();

            visaAddress.Append(SelectedGpibInterface);
            visaAddress.Append("::");

            if (SelectedPrimaryAddress != null)
            {
                visaAddress.Append(SelectedPrimaryAddress.Value);
            }
            // The none value "-1" is skipped, so with secondary none the example above becomes
            // GPIB0::5::INSTR.
            if (SelectedSecondaryAddress != null && SelectedSecondaryAddress.Value != DefaultInvalidSecondaryAddress.ToString())
            {
                visaAddress.Append("::");
                visaAddress.Append(SelectedSecondaryAddress.Value);
            }
            visaAddress.Append("::INSTR");

            return visaAddress.ToString();
        }

        protected override InstrumentMetadata LoadRawModel()
        {
            return GetModel<GpibInstrumentMetadata>();
        }

        public override bool IsEditMode()
        {
            // Returns true as soon as DeviceName differs from the text the constructor assigns.
            return DeviceName != "GPIB instrument";
        }

        public override bool CanAccept()
        {
            if (!IsEdit) // when GPIB add, "OK" is disabled if primary address is missing.  
            {
                return (SelectedPrimaryAddress != null) && !string.IsNullOrEmpty(SelectedPrimaryAddress.Value);
            }
            // Outside add mode, acceptance follows IsDirty alone, so an edit with no changes
            // cannot be accepted.
            return IsDirty;
        }

        public override string GetHelpTopic()
        {
            // The returned string is a help topic key chosen by IsEdit, the same flag CanAccept
            // tests.
            if (IsEdit)
            {
                return "GpibInstr_Edit";
            }
            else
            {
                return "GpibInstr_Add";
            }
        }
    }
}
