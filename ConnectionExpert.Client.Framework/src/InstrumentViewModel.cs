/*
 * The view model of one instrument in the client's instrument list: its identity, addresses,
 * drivers, menu commands and state (including the PXI chassis and FPGA state), bound from the
 * server's raw instrument model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ConnectionExpert.DataContracts;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Framework
{
    public class InstrumentViewModel : ViewModel
    {
        private readonly ICommandDescriptorRepository mDescriptorRepository;
        private RawInstrumentModel mRawModel;
        private string mAgentName;
        private string mModel;
        private string mManufacturer;
        private string mSerialNumber;
        private string mFirmware;
        private string mFriendlyAddress;
        private string mDescription;
        private string mIconPath;
        private string mFullImageUrl;
        private string mWebPageUrl;
        private string mInstrumentType;
        private string mPrimaryAlias;
        private string mHeader;
        private string mCompactHeader;
        private string mTooltip;
        private WorkStatus mWorkStatus;
        private bool mIsSdi;
        private string mSdiAgent;
        private bool mIsPxi;
        private bool mIsPxiChassis;
        private bool mIsFpgaChassis;
        private string mChassisId;
        private int mChassisNumber;
        private int mSlotNumber;
        private MultixInfo mMultixInfo;
        private string mRawControllerAddress;
        private bool mCanIdentifyChassis;
        private bool mIdentifyingChassis;
        private string mChassisIdentifyResult;
        private FpgaState mFpgaChassisState;
        private bool mCanUpdateFpga;
        private bool mUpdatingFpga;
        private bool mIsSelected;
        private RawAddressModel mSelectedAddress;

        public InstrumentViewModel(ICommandDescriptorRepository descriptorRepository)
        {
            mDescriptorRepository = descriptorRepository;
            // The context menu: the instrument context group's descriptors (ConnectionExpert.Client.Components.Instruments registers them).
            foreach (var descriptor in descriptorRepository?.GetDescriptorsByGroup("InstrumentContextGroup") ?? Enumerable.Empty<CommandDescriptor>())
            {
                MenuCommands.Add(descriptor);
            }

            mMultixInfo = new MultixInfo();
            mWorkStatus = WorkStatus.Offline;
        }

        protected ICommandDescriptorRepository DescriptorRepository
        {
            get { return mDescriptorRepository; }
        }

        public ObservableCollection<RawAddressModel> Addresses { get; } = new ObservableCollection<RawAddressModel>();

        public ObservableCollection<RawDriverModel> Drivers { get; } = new ObservableCollection<RawDriverModel>();

        public ObservableCollection<CommandDescriptor> MenuCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public ObservableCollection<CommandDescriptor> ToolbarCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public string AgentName
        {
            get { return mAgentName; }
            set { SetProperty(ref mAgentName, value, nameof(AgentName)); }
        }

        public string Model
        {
            get { return mModel; }
            set { SetProperty(ref mModel, value, nameof(Model)); }
        }

        public string Manufacturer
        {
            get { return mManufacturer; }
            set { SetProperty(ref mManufacturer, value, nameof(Manufacturer)); }
        }

        public string SerialNumber
        {
            get { return mSerialNumber; }
            set { SetProperty(ref mSerialNumber, value, nameof(SerialNumber)); }
        }

        public string Firmware
        {
            get { return mFirmware; }
            set { SetProperty(ref mFirmware, value, nameof(Firmware)); }
        }

        public string FriendlyAddress
        {
            get { return mFriendlyAddress; }
            set { SetProperty(ref mFriendlyAddress, value, nameof(FriendlyAddress)); }
        }

        public string Description
        {
            get { return mDescription; }
            set { SetProperty(ref mDescription, value, nameof(Description)); }
        }

        public string IconPath
        {
            get { return mIconPath; }
            set { SetProperty(ref mIconPath, value, nameof(IconPath)); }
        }

        public string FullImageUrl
        {
            get { return mFullImageUrl; }
            set { SetProperty(ref mFullImageUrl, value, nameof(FullImageUrl)); }
        }

        public string WebPageUrl
        {
            get { return mWebPageUrl; }
            set { SetProperty(ref mWebPageUrl, value, nameof(WebPageUrl)); }
        }

        public string InstrumentType
        {
            get { return mInstrumentType; }
            set { SetProperty(ref mInstrumentType, value, nameof(InstrumentType)); }
        }

        public string PrimaryAlias
        {
            get { return mPrimaryAlias; }
            set { SetProperty(ref mPrimaryAlias, value, nameof(PrimaryAlias)); }
        }

        public string Header
        {
            get { return mHeader; }
            set { SetProperty(ref mHeader, value, nameof(Header)); }
        }

        public string CompactHeader
        {
            get { return mCompactHeader; }
            set { SetProperty(ref mCompactHeader, value, nameof(CompactHeader)); }
        }

        public string Tooltip
        {
            get { return mTooltip; }
            set { SetProperty(ref mTooltip, value, nameof(Tooltip)); }
        }

        public WorkStatus WorkStatus
        {
            get { return mWorkStatus; }
            set { SetProperty(ref mWorkStatus, value, nameof(WorkStatus)); }
        }

        public string SdiAgent
        {
            get { return mSdiAgent; }
            set { SetProperty(ref mSdiAgent, value, nameof(SdiAgent)); }
        }

        public bool IsSdi
        {
            get { return mIsSdi; }
            set { SetProperty(ref mIsSdi, value, nameof(IsSdi)); }
        }

        public bool IsPxi
        {
            get { return mIsPxi; }
            set { SetProperty(ref mIsPxi, value, nameof(IsPxi)); }
        }

        public bool IsPxiChassis
        {
            get { return mIsPxiChassis; }
            set { SetProperty(ref mIsPxiChassis, value, nameof(IsPxiChassis)); }
        }

        public bool IsFpgaChassis
        {
            get { return mIsFpgaChassis; }
            set { SetProperty(ref mIsFpgaChassis, value, nameof(IsFpgaChassis)); }
        }

        public string ChassisId
        {
            get { return mChassisId; }
            set { SetProperty(ref mChassisId, value, nameof(ChassisId)); }
        }

        public int ChassisNumber
        {
            get { return mChassisNumber; }
            set { SetProperty(ref mChassisNumber, value, nameof(ChassisNumber)); }
        }

        public int SlotNumber
        {
            get { return mSlotNumber; }
            set { SetProperty(ref mSlotNumber, value, nameof(SlotNumber)); }
        }

        public MultixInfo MultixInfo
        {
            get { return mMultixInfo; }
            set { SetProperty(ref mMultixInfo, value, nameof(MultixInfo)); }
        }

        public string RawControllerAddress
        {
            get { return mRawControllerAddress; }
            set { SetProperty(ref mRawControllerAddress, value, nameof(RawControllerAddress)); }
        }

        public bool CanIdentifyChassis
        {
            get { return mCanIdentifyChassis; }
            set { SetProperty(ref mCanIdentifyChassis, value, nameof(CanIdentifyChassis)); }
        }

        public bool IdentifyingChassis
        {
            get { return mIdentifyingChassis; }
            set { SetProperty(ref mIdentifyingChassis, value, nameof(IdentifyingChassis)); }
        }

        public string ChassisIdentifyResult
        {
            get { return mChassisIdentifyResult; }
            set { SetProperty(ref mChassisIdentifyResult, value, nameof(ChassisIdentifyResult)); }
        }

        public FpgaState FpgaChassisState
        {
            get { return mFpgaChassisState; }
            set { SetProperty(ref mFpgaChassisState, value, nameof(FpgaChassisState)); }
        }

        public bool CanUpdateFpga
        {
            get { return mCanUpdateFpga; }
            set { SetProperty(ref mCanUpdateFpga, value, nameof(CanUpdateFpga)); }
        }

        public bool UpdatingFpga
        {
            get { return mUpdatingFpga; }
            set { SetProperty(ref mUpdatingFpga, value, nameof(UpdatingFpga)); }
        }

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { SetProperty(ref mIsSelected, value, nameof(IsSelected)); }
        }

        public RawAddressModel SelectedAddress
        {
            get { return mSelectedAddress; }
            set { SetProperty(ref mSelectedAddress, value, nameof(SelectedAddress)); }
        }

        /// <summary>Takes the instrument's identity and its addresses from the server's model.</summary>
        public virtual InstrumentViewModel BindModel(RawInstrumentModel model, IEnumerable<RawAddressModel> addresses)
        {
            mRawModel = model ?? throw new ArgumentNullException(nameof(model));
            AgentName = model.AgentName;
            Model = model.Model;
            Manufacturer = model.Manufacturer;
            SerialNumber = model.SerialNumber;
            Firmware = model.Firmware;
            InstrumentType = model.InstrumentType;
            FullImageUrl = model.FullImageUrl;
            WebPageUrl = model.WebPageUrl;
            IsPxi = model.IsPxi;
            Addresses.Clear();
            foreach (var address in addresses ?? Enumerable.Empty<RawAddressModel>())
            {
                Addresses.Add(address);
            }

            var first = Addresses.FirstOrDefault();
            if (first != null)
            {
                ChassisNumber = first.ChassisNumber;
                SlotNumber = first.SlotNumber;
                Description = first.Description;
            }

            UpdateStatus();
            return this;
        }

        public RawInstrumentModel GetInstrumentModel()
        {
            return mRawModel;
        }

        /// <summary>The instrument's state from its addresses' display states: online if any is online, else reserved, else offline.</summary>
        public virtual void UpdateStatus()
        {
            var states = Addresses.Select(a => a.DisplayState.ConvertToUiState()).ToList();
            WorkStatus = states.Contains(UiStates.Online) ? WorkStatus.Online
                : states.Contains(UiStates.Reserved) ? WorkStatus.Reserved : WorkStatus.Offline;
        }

        public virtual void UpdateHeader()
        {
            Header = string.IsNullOrEmpty(Model) ? FriendlyAddress : string.Format("{0} {1}", Manufacturer, Model).Trim();
        }

        public virtual void UpdateCompactHeader()
        {
            CompactHeader = string.IsNullOrEmpty(PrimaryAlias) ? FriendlyAddress : PrimaryAlias;
        }

        protected bool SetProperty<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
