namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.DataContracts;
    using Connectivity.Presentation;

    /// <summary>
    /// Address ViewModel.
    /// </summary>
    public class AddressViewModel : ViewModel
    {
        private RawAddressModel mModel;
        private WorkStatus mWorkStatus = WorkStatus.Offline;
        private string mVisaAddress = string.Empty;
        private bool mIsSelected;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddressViewModel"/> class.
        /// </summary>
        /// <param name="model">Address model.</param>
        public AddressViewModel(RawAddressModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            mModel = model;
            VisaAddress = !string.IsNullOrEmpty(mModel.RepresentChassisAddress) ?
                                mModel.RepresentChassisAddress :
                                mModel.VisaAddress;
            UpdateWorkStatus(mModel.DisplayState ?? mModel.Status);
        }

        public RawAddressModel Model => mModel;

        /// <summary>
        /// Gets or sets a value indicating whether gets the working status.
        /// </summary>
        public WorkStatus WorkStatus
        {
            get => mWorkStatus;

            set
            {
                mWorkStatus = value;
                this.OnPropertyChanged(nameof(WorkStatus));
            }
        }

        public bool IsSelected
        {
            get => mIsSelected;

            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    this.OnPropertyChanged(nameof(IsSelected));
                    this.NotifyChangedHandler?.Invoke();
                }
            }
        }

        private void UpdateWorkStatus(string displayState)
        {
            var state = displayState.ConvertToUiState();

            this.UpdateWorkStatus(state);
        }

        private void UpdateWorkStatus(UiStates displayState)
        {
            var status = WorkStatus.Online;

            switch (displayState)
            {
                case UiStates.Online:
                    status = WorkStatus.Online;
                    break;

                case UiStates.Offline:
                    status = WorkStatus.Offline;
                    break;

                case UiStates.Reserved:
                    status = WorkStatus.Reserved;
                    break;

                default:
                    status = WorkStatus.Online;
                    break;
            }

            this.WorkStatus = status;
        }

        /// <summary>
        /// Gets or sets the address of the model in VISA format.
        /// </summary>
        public string VisaAddress
        {
            get => mVisaAddress;

            set
            {
                if (mVisaAddress != value)
                {
                    mVisaAddress = value;
                    this.OnPropertyChanged(nameof(VisaAddress));
                }
            }
        }

        /// <summary>
        /// Gets or sets the address of the model in SICL format.
        /// </summary>
        public string SiclAddress
        {
            get => mModel.SiclAddress;

            set
            {
                if (mModel.SiclAddress != value)
                {
                    mModel.SiclAddress = value;
                    this.OnPropertyChanged(nameof(SiclAddress));
                }
            }
        }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        public IEnumerable<string> Aliases
        {
            get => mModel.VisaAliases;

            set
            {
                mModel.VisaAliases = value;
                this.OnPropertyChanged(nameof(Aliases));
            }
        }

        /// <summary>
        /// Gets the working status changed action.
        /// </summary>
        public Action<UiStates> WorkStatusChangedAction => (UiStates displayState) => { this.UpdateWorkStatus(displayState); };

        /// <summary>
        /// Gets or sets the action to notify the owner the change state from property WorkStatus changes.
        /// </summary>
        public Action NotifyChangedHandler { get; set; }
    }
}
