/*
 * Backs the editor for an NI 488.2 GPIB interface by copying fields between a
 * NiGpibInterfaceMetadata model and bindable properties. LoadContent awaits the base load, then
 * copies the bus address and the three flags into properties. It then fills the lists of primary
 * addresses, VISA and SICL interface ids and logical units from fixed ranges and the ids and units
 * reported as used, and finally sets the header. SaveChanges awaits the base save and only then
 * writes the four values back into the same model. OnModelChanged rebuilds DeviceName from the
 * model's VISA name and reruns the load through OnLoad.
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

namespace ConnectionExpert.Client.Components.Instruments
{
    public sealed class GpibNiEditViewModel : InstrumentEditViewModel
    {
        #region Constructor

        public GpibNiEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            // IsEditMode tests DeviceName for this same prefix, so it reports edit mode from
            // construction onward unless DeviceName is later given another prefix.
            DeviceName = "488.2 GPIB interface";
            AgentName = "IoAgentGpibNi488";
        }

        #endregion

        #region Public properties

        /// <summary>
        ///     The CCL's NI GPIB representation.
        /// </summary>
        public NiGpibInterfaceMetadata NiGpibModel => Model.As<NiGpibInterfaceMetadata>();

        /// <summary>
        /// Starts empty and is filled by LoadContent with the GPIB address range, minus addresses
        /// used by other devices on this interface.
        /// </summary>
        public ObservableCollection<int> AvailableGpibPrimaryAddresses { get; } = new ObservableCollection<int>();

        public ObservableCollection<int> AvailableLus { get; } = new ObservableCollection<int>();

        /// <summary>
        /// Kept as a string because NiGpibModel.BusAddress is a string; LoadContent compares used
        /// addresses with it through ToString.
        /// </summary>
        public string PrimaryAddress
        {
            get { return mPrimaryAddress; }
            set
            {
                // Raises a change notification only when the string actually differs, so
                // reassigning the same value during a load stays quiet.
                if (mPrimaryAddress != value)
                {
                    mPrimaryAddress = value;
                    OnPropertyChanged(nameof(PrimaryAddress));
                }
            }
        }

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

        public bool AutoPolling
        {
            get { return mAutoPolling; }
            set
            {
                if (mAutoPolling != value)
                {
                    mAutoPolling = value;
                    OnPropertyChanged(nameof(AutoPolling));
                }
            }
        }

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

        public ICommand Keysight488Command
        {
            get
            {
                // Built once on first read and cached, so every binding receives the same command
                // instance.
                if (mKeysight488Command == null)
                {
                    mKeysight488Command = new DelegateCommand(
                        () =>
                        {
                        },
                        () => true);
                    mKeysight488Command.TrySetCommandName("GpibNiEditViewModel_Keysight488Command");
                }

                return mKeysight488Command;
            }
        }

        #endregion

        #region Public functions

        /// <summary>
        /// The base load must finish first, because NiGpibModel and the inherited id and unit
        /// properties read here are prepared there.
        /// </summary>
        protected override async Task LoadContent()
        {
            // load base
            await base.LoadContent();

            // NI GPIB PCI
            PrimaryAddress = NiGpibModel.BusAddress;
            AutoDiscover = NiGpibModel.VisaAutoConfig;
            AutoPolling = NiGpibModel.AutoPollForDevices;
            IsSystemController = NiGpibModel.SystemController;

            // generate available primary address
            Enumerable.Range(InstrumentConsts.MinGpibAddressRange, InstrumentConsts.MaxGpibAddressCount).ForEach(x => AvailableGpibPrimaryAddresses.Add(x));

            // remove always used ones
            if (NiGpibModel.UsedAddressesOnThisInterface != null)
                foreach (var item in NiGpibModel.UsedAddressesOnThisInterface)
                {
                    // The first element of each used-address entry is the address. It is compared
                    // as a string with BusAddress so the interface's own address stays selectable.
                    // Example: BusAddress "5" with entries starting 5 and 7 removes only 7.
                    // Removing an address that is not in the list has no effect.
                    var address = item[0];
                    if (address.ToString() != NiGpibModel.BusAddress)
                        AvailableGpibPrimaryAddresses.Remove(address);
                }

            // used interface ids            
            var usedIds = await ApiService.GetAllUsedInterfaceIdsAsync();

            // load VISA interface ids
            GenerateAvailableInterfaceList("GPIB", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, usedIds.VisaIds, VisaInterfaceId).ForEach(x => AvailableVisaIds.Add(x));

            // load ICIL interface ids
            GenerateAvailableInterfaceList("gpib", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, usedIds.SiclIds, SiclInterfaceId).ForEach(x => AvailableSiclIds.Add(x));

            // get available logical units
            var usedLus = await ApiService.GetUsedLusAsync();

            // generate list
            GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit).ForEach(x => AvailableLus.Add(x));

            // Runs last, so the header is chosen only after the load has completed.
            GenerateHeader();
        }

        /// <summary>
        /// Save changes
        /// </summary>
        protected override async Task SaveChanges()
        {
            // The base save completes before the NI-specific values are written into the model.
            await base.SaveChanges();
            NiGpibModel.BusAddress = PrimaryAddress;
            NiGpibModel.VisaAutoConfig = AutoDiscover;
            NiGpibModel.AutoPollForDevices = AutoPolling;
            NiGpibModel.SystemController = IsSystemController;
        }

        /// <summary>
        ///     Load the model.
        /// </summary>
        /// <returns> The model. </returns>
        protected override InstrumentMetadata LoadRawModel()
        {
            // Model is loaded as NiGpibInterfaceMetadata, which the NiGpibModel property then
            // reads through As.
            return GetModel<NiGpibInterfaceMetadata>();
        }

        private void GenerateHeader()
        {
            // The header is left untouched in view mode. Otherwise IsEditMode picks between the
            // edit key and the plain key.
            if (InViewMode == false)
            {
                if (IsEditMode())
                    Header = ResourceProvider.GetString("HeaderGpibPciEdit");
                else
                    Header = ResourceProvider.GetString("HeaderGpibPci");
            }
        }

        #endregion

        #region Public overrides

        public override bool IsEditMode()
        {
            return DeviceName.StartsWith("488.2 GPIB interface");
        }

        public override string GetHelpTopic()
        {
            // A help topic is returned only in edit mode. Otherwise the result is null.
            if (IsEditMode()) return "GpibNiIntfc";
            return null;
        }

        #endregion

        #region Protected overrides

        protected override void OnModelChanged(InstrumentMetadata model)
        {
            // The fixed prefix is kept at the start of the name so IsEditMode still recognises it
            // after the VISA name is appended.
            DeviceName = "488.2 GPIB interface".Combine(" ").Combine(model.VisaName);

            // perform the rest of the load
            OnLoad();
        }

        #endregion

        #region Private members

        /// <summary>
        /// Backing fields for the bindable properties. Each one is set from the model in
        /// LoadContent and copied back in SaveChanges.
        /// </summary>
        private string mPrimaryAddress;
        private bool mAutoDiscover;
        private bool mAutoPolling;
        private bool mIsSystemController;
        private ICommand mKeysight488Command;

        #endregion
    }
}
