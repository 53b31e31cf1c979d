/*
 * Parts of the chassis module that its other files use: the slot view models of the chassis picture
 * (single, multi-slot, unused, separator) over the slot model taken from a PXI address, the cells
 * and shared layout settings of the trigger table, and the module's events.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using ConnectionExpert.DataContracts;
    using Connectivity.Presentation;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>One slot of a chassis as the PXI address in it describes it.</summary>
    public class RawSlotModel
    {
        public RawSlotModel(RawAddressModel address)
        {
            // Needs a non-null address. Order is the slot number as text, a null AddressInfo
            // becomes empty, and any non-zero Visible counts as visible, in MultiInfo as well.
            Address = address.VisaAddress;
            Model = address.Model;
            Order = address.SlotNumber.ToString();
            AddressFormat = address.AddressFormat;
            AddressInfo = address.AddressInfo ?? string.Empty;
            IsMultiEndpoints = address.IsMultiEndpoints;
            Visible = address.Visible != 0;
            MultiInfo = new MultixInfo
            {
                IsMultiSlotsOccupied = address.IsMultiSlotsOccupied,
                OccupiedSlotList = address.OccupiedSlotList,
                Visible = address.Visible != 0
            };
        }

        /// <summary>An empty slot.</summary>
        public RawSlotModel(int slotNumber)
        {
            // Address and Model stay null, and the slot is visible.
            Order = slotNumber.ToString();
            AddressInfo = string.Empty;
            Visible = true;
            MultiInfo = new MultixInfo { Visible = true };
        }

        public string Address { get; set; }

        public string Model { get; set; }

        public string Order { get; set; }

        public int AddressFormat { get; set; }

        public string AddressInfo { get; set; }

        public bool IsMultiEndpoints { get; set; }

        public bool Visible { get; set; }

        public MultixInfo MultiInfo { get; set; }
    }

    /// <summary>
    /// One position in the chassis picture. The subclasses cover modules that fill several slots,
    /// empty slots and separators.
    /// </summary>
    public class SlotViewModel : ViewModel
    {
        private bool mIsDetailMode;
        private bool mLeftMost;
        private string mAddress;
        private string mNavigationAddress;

        public SlotViewModel(RawSlotModel model)
        {
            RawModel = model;
            // The model may be null, as it is for a separator. The shown address is taken here and
            // changes afterwards only through UpdateAddress.
            mAddress = model?.Address;
        }

        public RawSlotModel RawModel { get; }

        /// <summary>
        /// With a null RawModel, Order and Model are null. A null Order is how MultiSlotsViewModel
        /// tells separators from slots.
        /// </summary>
        public virtual string Order => RawModel?.Order;

        public string Model => RawModel?.Model;

        /// <summary>
        /// Without a RawModel, each read returns a new default MultixInfo, so changes made to it
        /// are not kept.
        /// </summary>
        public MultixInfo MultiInfo => RawModel?.MultiInfo ?? new MultixInfo();

        public string Address
        {
            get { return mAddress; }
            // PropertyChanged is raised only when the value really changes. The setters below
            // follow the same rule.
            private set { if (mAddress != value) { mAddress = value; OnPropertyChanged(nameof(Address)); } }
        }

        /// <summary>
        /// The four command collections are read-only references that start empty, so callers fill
        /// them in place.
        /// </summary>
        public ObservableCollection<CommandDescriptor> SlotCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public ObservableCollection<CommandDescriptor> SfpCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public ObservableCollection<CommandDescriptor> PrimarySlotCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public ObservableCollection<CommandDescriptor> PrimarySfpCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public string PrimarySlotAddress { get; set; }

        public string PrimarySlotModel { get; set; }

        public bool LeftMost
        {
            get { return mLeftMost; }
            set { if (mLeftMost != value) { mLeftMost = value; OnPropertyChanged(nameof(LeftMost)); } }
        }

        public bool IsDetailMode
        {
            get { return mIsDetailMode; }
            set { if (mIsDetailMode != value) { mIsDetailMode = value; OnPropertyChanged(nameof(IsDetailMode)); } }
        }

        /// <summary>The address format the slot's address is shown in.</summary>
        public int CurrentAddressFormat { get; set; }

        /// <summary>The address the slot's commands act on.</summary>
        public string NavigationAddress
        {
            // Falls back to Address while no navigation address is set. Setting null brings the
            // fallback back.
            get { return mNavigationAddress ?? Address; }
            set { if (mNavigationAddress != value) { mNavigationAddress = value; OnPropertyChanged(nameof(NavigationAddress)); } }
        }

        /// <summary>The position in the chassis picture.</summary>
        public int ActualIndex { get; set; }

        /// <summary>Shows the model's (re-formatted) address.</summary>
        public void UpdateAddress()
        {
            // Re-reads RawModel.Address, so a new address on the model shows only after this call,
            // and it notifies only if the text differs.
            Address = RawModel?.Address;
        }
    }

    /// <summary>A module that occupies several slots: its slots and separators, one of them selected.</summary>
    public class MultiSlotsViewModel : SlotViewModel
    {
        private SlotViewModel mSelectedItem;

        public MultiSlotsViewModel(IEnumerable<SlotViewModel> slots)
            : base(slots.FirstOrDefault(s => s.Order != null)?.RawModel)
        {
            Slots = new ObservableCollection<SlotViewModel>(slots);
        }

        public ObservableCollection<SlotViewModel> Slots { get; }

        public Action SelectionChangedHandler { get; set; }

        public SlotViewModel SelectedItem
        {
            get { return mSelectedItem; }
            set
            {
                // A change of item always notifies bindings. SelectionChangedHandler runs only
                // when the new item is not null, so clearing the selection skips it.
                if (mSelectedItem != value)
                {
                    mSelectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                    if (value != null)
                    {
                        SelectionChangedHandler?.Invoke();
                    }
                }
            }
        }
    }

    /// <summary>A slot no module uses.</summary>
    public class UnusedSlotViewModel : SlotViewModel
    {
        /// <summary>
        /// Order is the slot number, and Address and Model are null.
        /// </summary>
        public UnusedSlotViewModel(int slotNumber) : base(new RawSlotModel(slotNumber))
        {
        }
    }

    /// <summary>The line between two slots of a multi-slot module.</summary>
    public class SlotSeparatorViewModel : SlotViewModel
    {
        /// <summary>
        /// The null model gives a null Order, which keeps the separator out of
        /// MultiSlotsViewModel's choice of model.
        /// </summary>
        public SlotSeparatorViewModel() : base(null)
        {
        }
    }

    /// <summary>One cell of the trigger table.</summary>
    public class CellViewModel : ViewModel
    {
        private string mLabel;
        private string mDescription;

        public TriggerSettings Settings { get; set; }

        public string Label
        {
            get { return mLabel; }
            set { if (mLabel != value) { mLabel = value; OnPropertyChanged(nameof(Label)); } }
        }

        public string Description
        {
            get { return mDescription; }
            set { if (mDescription != value) { mDescription = value; OnPropertyChanged(nameof(Description)); } }
        }
    }

    /// <summary>The sizes of the trigger table; Default is shared and takes the compact or normal preset.</summary>
    public class TriggerSettings : INotifyPropertyChanged
    {
        private double mBusHeaderHeight;
        private double mSlotHeaderHeight;
        private double mModelNameRowHeight;
        private double mCellWidth;

        /// <summary>
        /// Default holds the same sizes as Normal but is a separate instance. So
        /// Default.Apply(Compact) shrinks Default (bus header 40 to 28, cell width 48 to 32), while
        /// Normal keeps 40 and 48 for switching back.
        /// </summary>
        public static TriggerSettings Default { get; } = new TriggerSettings(40, 24, 60, 48);

        public static TriggerSettings Compact { get; } = new TriggerSettings(28, 20, 40, 32);

        public static TriggerSettings Normal { get; } = new TriggerSettings(40, 24, 60, 48);

        public TriggerSettings(double busHeaderHeight, double slotHeaderHeight, double modelNameRowHeight, double cellWidth)
        {
            mBusHeaderHeight = busHeaderHeight;
            mSlotHeaderHeight = slotHeaderHeight;
            mModelNameRowHeight = modelNameRowHeight;
            mCellWidth = cellWidth;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public double BusHeaderHeight
        {
            get { return mBusHeaderHeight; }
            set { Set(ref mBusHeaderHeight, value, nameof(BusHeaderHeight)); }
        }

        public double SlotHeaderHeight
        {
            get { return mSlotHeaderHeight; }
            set { Set(ref mSlotHeaderHeight, value, nameof(SlotHeaderHeight)); }
        }

        public double ModelNameRowHeight
        {
            get { return mModelNameRowHeight; }
            set { Set(ref mModelNameRowHeight, value, nameof(ModelNameRowHeight)); }
        }

        public double CellWidth
        {
            get { return mCellWidth; }
            set { Set(ref mCellWidth, value, nameof(CellWidth)); }
        }

        /// <summary>Takes the sizes of the preset.</summary>
        public void Apply(TriggerSettings preset)
        {
            // Each setter notifies only when its value changes, so applying the preset that
            // Default already matches raises no events.
            BusHeaderHeight = preset.BusHeaderHeight;
            SlotHeaderHeight = preset.SlotHeaderHeight;
            ModelNameRowHeight = preset.ModelNameRowHeight;
            CellWidth = preset.CellWidth;
        }

        private void Set(ref double field, double value, string name)
        {
            // Values are compared exactly, so any difference at all counts as a change and
            // notifies.
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>Published when another chassis was selected in the tree.</summary>
    public class ChassisSelectedChangedEvent : PubSubEvent<ChassisViewModel>
    {
    }

    /// <summary>Published when the server's chassis changed.</summary>
    public class ChassisChangedEvent : PubSubEvent<IEnumerable<RawChassisModel>>
    {
    }

    /// <summary>Published when the server's PXI addresses changed.</summary>
    public class AddressesChangedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }
}
