namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using Connectivity.Common;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Encapsulates state information and data validation
    /// for VISA editing will also cover adding interfaces.
    /// </summary>
    public class LanInterfaceEditViewModel
        : InstrumentEditViewModel, IInterfaceDependencies
    {
        private const string VisaInterfaceFilter = "TCPIP";

        private const string SiclInterfaceFilter = "lan";

        private bool mIsAutoProtocol;

        private bool mIsVxi11Protocol;

        private bool mIsSiclLanProtocol;

        private bool mLogErrors;

        private bool mIsAutoDiscovery;

        private bool mNonAutoDiscovery;

        /// <summary>
        /// Event aggregator instance to publish events
        /// </summary>
        private IEventAggregator mEventAggregator;

        /// <summary>
        ///  TCPIP0 VISA Name model for Visibility
        /// </summary>
        private bool mAutoDiscoveryVisible;

        /// <summary>
        /// Gets the LAN interface model.
        /// </summary>
        /// <value>
        /// The lan interface model.
        /// </value>
        private LanInterfaceMetadata InterfaceModel
        {
            get
            {
                return Model.As<LanInterfaceMetadata>();
            }
        }

        private TimeoutViewModel mConnectTimeoutMs = new TimeoutViewModel(5000);

        private TimeoutViewModel mMaximumTimeout = new TimeoutViewModel(120);

        private TimeoutViewModel mClientDeltaTimeout = new TimeoutViewModel(5000);

        private ObservableCollection<int> mAvailableLus = new ObservableCollection<int>();

        /// <summary>
        /// auto discovery message
        /// </summary>
        private string mAutoDiscoveryMessage = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="LanInterfaceEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public LanInterfaceEditViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            AgentName = "IoAgentTcpip";
            DeviceName = "LAN interface";
            mEventAggregator = serviceProvider.GetService<IEventAggregator>();
            mConnectTimeoutMs.NotifyChangeHandler = () => OnPropertyChanged(string.Empty);
            mMaximumTimeout.NotifyChangeHandler = () => OnPropertyChanged(string.Empty);
            mClientDeltaTimeout.NotifyChangeHandler = () => OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Gets the available logical addresses.
        /// </summary>
        /// <value>
        /// The available logical addresses.
        /// </value>
        public ObservableCollection<int> AvailableLus
        {
            get
            {
                return mAvailableLus;
            }
        }

        /// <summary>
        /// Gets or sets whether the protocol is automatic or not.
        /// </summary>
        /// <value>
        /// true for autodetect, false otherwise.
        /// </value>
        public bool IsAutoProtocol
        {
            get
            {
                return mIsAutoProtocol;
            }
            set
            {
                if (mIsAutoProtocol != value)
                {
                    mIsAutoProtocol = value;
                    OnPropertyChanged("IsAutoProtocol");
                    if (mIsAutoProtocol && InterfaceModel.lanProtocol != "Automatic")
                    {
                        InterfaceModel.lanProtocol = "Automatic";
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the protocol is Vxi11 or not.
        /// </summary>
        /// <value>
        /// true for VXI-11, false otherwise.
        /// </value>
        public bool IsVxi11Protocol
        {
            get
            {
                return mIsVxi11Protocol;
            }
            set
            {
                if (mIsVxi11Protocol != value)
                {
                    mIsVxi11Protocol = value;
                    OnPropertyChanged("IsVxi11Protocol");
                    if (mIsVxi11Protocol && InterfaceModel.lanProtocol != "VXI-11")
                    {
                        InterfaceModel.lanProtocol = "VXI-11";
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the protocol is Sicl/Lan or not.
        /// </summary>
        /// <value>
        /// true for SiclLAN, false otherwise.
        /// </value>
        public bool IsSiclLanProtocol
        {
            get
            {
                return mIsSiclLanProtocol;
            }
            set
            {
                if (mIsSiclLanProtocol != value)
                {
                    mIsSiclLanProtocol = value;
                    OnPropertyChanged("IsSiclLanProtocol");
                    if (mIsSiclLanProtocol && InterfaceModel.lanProtocol != "SICL-LAN")
                    {
                        InterfaceModel.lanProtocol = "SICL-LAN";
                    }
                }
            }
        }

        /// <summary>
        /// Gets the connect timeout ms.
        /// </summary>
        /// <value>
        /// The connect timeout ms.
        /// </value>
        public TimeoutViewModel ConnectTimeoutMs
        {
            get
            {
                return mConnectTimeoutMs;
            }
        }

        /// <summary>
        /// Gets the maximum timeout.
        /// </summary>
        /// <value>
        /// The maximum timeout.
        /// </value>
        public TimeoutViewModel MaximumTimeout
        {
            get
            {
                return mMaximumTimeout;
            }
        }

        /// <summary>
        /// Gets the client delta timeout.
        /// </summary>
        /// <value>
        /// The client delta timeout.
        /// </value>
        public TimeoutViewModel ClientDeltaTimeout
        {
            get
            {
                return mClientDeltaTimeout;
            }
        }

        /// <summary>
        /// Gets or sets whether to log errors or not.
        /// </summary>
        /// <value>
        /// true to log errors, false otherwise.
        /// </value>
        public bool LogErrors
        {
            get
            {
                return mLogErrors;
            }
            set
            {
                if (mLogErrors != value)
                {
                    mLogErrors = value;
                    OnPropertyChanged("LogErrors");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether auto discovery is on or not.
        /// </summary>
        /// <value>
        /// true for auto discovery, false otherwise.
        /// </value>
        public bool IsAutoDiscovery
        {
            get
            {
                return mIsAutoDiscovery;
            }

            set
            {
                if (mIsAutoDiscovery != value)
                {
                    mIsAutoDiscovery = value;
                    OnPropertyChanged("IsAutoDiscovery");
                    NonAutoDiscovery = !mIsAutoDiscovery;

                    if (value)
                    {
                        AutoDiscoveryMessage = SR.GetString("LabelMessageLanAutoDiscoveryOn");
                    }
                    else
                    {
                        AutoDiscoveryMessage = SR.GetString("LabelMessageLanAutoDiscoveryOff");
                    }

                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether auto discovery is off or not.
        /// </summary>
        /// <value>
        /// true when auto discovery is off, false otherwise.
        /// </value>
        public bool NonAutoDiscovery
        {
            get
            {
                return mNonAutoDiscovery;
            }

            set
            {
                if (mNonAutoDiscovery != value)
                {
                    mNonAutoDiscovery = value;
                    OnPropertyChanged("NonAutoDiscovery");
                    IsAutoDiscovery = !mNonAutoDiscovery;
                }
            }
        }

        /// <summary>
        /// Gets the message to be displayed for auto detect on off
        /// </summary>
        /// <value>
        /// The auto discovery message.
        /// </value>
        public string AutoDiscoveryMessage
        {
            get
            {
                return mAutoDiscoveryMessage;
            }

            set
            {
                if (mAutoDiscoveryMessage != value)
                {
                    mAutoDiscoveryMessage = value;
                    OnPropertyChanged("AutoDiscoveryMessage");
                }
            }
        }

        /// <summary>
        /// Gets the auto discovery visible.
        /// </summary>
        /// <value>
        /// The mAutoDiscoveryVisible.
        /// </value>
        public bool AutoDiscoveryVisible
        {
            get
            {
                return mAutoDiscoveryVisible;
            }

            set
            {
                if (mAutoDiscoveryVisible != value)
                {
                    mAutoDiscoveryVisible = value;
                    OnPropertyChanged("AutoDiscoveryVisible");
                }
            }
        }

        #region IInterfaceDependencies implementation

        /// <summary>
        /// Gets the value indicating whether the interface has dependents.
        /// </summary>
        /// <value>
        /// True if the interface has dependents; otherwise false.
        /// </value>
        public bool HasDependents
        {
            get
            {
                if (InterfaceModel == null)
                {
                    return false;
                }

                return InterfaceModel.HasDependents;
            }
        }

        /// <summary>
        /// Gets a comma seperated list of all instruments which use this interface.
        /// </summary>
        /// <value>
        /// The dependents.
        /// </value>
        public string Dependents
        {
            get
            {
                if (InterfaceModel == null)
                {
                    return string.Empty;
                }

                return InterfaceModel.Dependents;
            }
        }
        #endregion

        /// <summary>
        /// Loads the raw model.
        /// </summary>
        /// <returns>
        /// model
        /// </returns>
        protected override InstrumentMetadata LoadRawModel()
        {
            return GetModel<LanInterfaceMetadata>();
        }

        /// <summary>
        /// Loads the content.
        /// </summary>
        /// <returns>
        /// task asychronous operation
        /// </returns>
        protected override async Task LoadContent()
        {
            await base.LoadContent();

            this.IsAutoDiscovery = InterfaceModel.VisaAutoConfig;
            this.NonAutoDiscovery = !this.IsAutoDiscovery;
            this.UpdateAutoDiscoveryVisible();
            UsedInterfaceIdModel allIds = await ApiService.GetAllUsedInterfaceIdsAsync();

            GenerateAvailableInterfaceList(VisaInterfaceFilter, 1, 299, GetVisaUsedList(allIds), InterfaceModel.VisaName).ForEach(visa =>
            {
                this.AvailableVisaIds.Add(visa);
            });

            GenerateAvailableInterfaceList(SiclInterfaceFilter, InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, GenerateSiclUsedList(allIds), this.InterfaceModel.Name).ForEach(sicl =>
            {
                this.AvailableSiclIds.Add(sicl);
            });

            GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, await ApiService.GetUsedLusAsync(), this.InterfaceModel.LU).ForEach(lu =>
            {
                this.AvailableLus.Add(lu);
            });

            this.VisaInterfaceId = InterfaceModel.VisaName;
            this.SiclInterfaceId = InterfaceModel.Name;
            this.LogicalUnit = InterfaceModel.LU;

            IsAutoProtocol = IsVxi11Protocol = IsSiclLanProtocol = false;
            switch (InterfaceModel.lanProtocol)
            {
                case "Automatic":
                    this.IsAutoProtocol = true;
                    break;
                case "VXI-11":
                    this.IsVxi11Protocol = true;
                    break;
                case "SICL-LAN":
                    this.IsSiclLanProtocol = true;
                    break;
            }

            this.ConnectTimeoutMs.Timeout = InterfaceModel.ConnectTimeoutMs;
            this.ConnectTimeoutMs.InViewMode = InViewMode;

            this.MaximumTimeout.Timeout = InterfaceModel.sicl_infinity;
            this.MaximumTimeout.InViewMode = InViewMode;

            this.ClientDeltaTimeout.Timeout = InterfaceModel.LanDeltaMs;
            this.ClientDeltaTimeout.InViewMode = InViewMode;

            this.LogErrors = InterfaceModel.log_errors;

            if (!InViewMode)
            {
                if (IsEditMode())
                {
                    Header = ResourceProvider.GetString("HeaderEditLanInterface");
                }
                else
                {
                    Header = ResourceProvider.GetString("HeaderAddLanInterface");
                }
            }
        }

        /// <summary>
        /// Checks if tcpip0 name is visible or not to manage the autodiscovsory.
        /// </summary>
        private void UpdateAutoDiscoveryVisible()
        {
            this.AutoDiscoveryVisible = this.VisaInterfaceId == "TCPIP0";
        }

        /// <summary>
        /// Saves the changes.
        /// </summary>
        /// <returns>
        /// task asychronous operation
        /// </returns>
        protected override async Task SaveChanges()
        {
            await base.SaveChanges();

            InterfaceModel.ConnectTimeoutMs = this.ConnectTimeoutMs.Timeout;
            InterfaceModel.sicl_infinity = this.MaximumTimeout.Timeout;
            InterfaceModel.LanDeltaMs = this.ClientDeltaTimeout.Timeout;
            InterfaceModel.lan_delta = (this.ClientDeltaTimeout.Timeout > 1000) ? this.ClientDeltaTimeout.Timeout / 1000 : 1;
            InterfaceModel.log_errors = this.LogErrors;
            InterfaceModel.VisaAutoConfig = IsAutoDiscovery;
        }

        private static List<string> GenerateSiclUsedList(UsedInterfaceIdModel allIds)
        {
            return allIds.SiclIds.Where(sicl => sicl.StartsWith(SiclInterfaceFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static List<string> GetVisaUsedList(UsedInterfaceIdModel allIds)
        {
            return allIds.VisaIds.Where(visa => visa.StartsWith(VisaInterfaceFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Returns informaiton about whether or not this page is in 'edit' mode.
        /// </summary>
        /// <returns>
        /// True if editing, false otherwise
        /// </returns>
        public override bool IsEditMode()
        {
            // LAN is base name
            string baseName = "LAN interface";
            // TCPIP0 is base name following TCPIP 
            string tcpipName = string.Format("{0} TCPIP", baseName);

            if (DeviceName.StartsWith(tcpipName))
            {
                return true;
            }
            else if (DeviceName.Equals(baseName))
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Called when [model changed].
        /// </summary>
        /// <param name="model">The new model</param>
        protected override void OnModelChanged(InstrumentMetadata model)
        {
            base.OnModelChanged(model);

            OnLoad();
        }

        /// <summary>
        /// Gets the help topic for the add or edit LAN interface view.
        /// </summary>
        /// <returns>returns help topic</returns>
        public override string GetHelpTopic()
        {
            if (IsEdit)
            {
                return "LanIntfc_Edit";
            }
            else
            {
                return "LanIntfc_Add";
            }
        }

        /// <summary>
        /// Updates the can remove.
        /// </summary>
        protected override void UpdateCanRemove()
        {
            CanRemove = (InterfaceModel.VisaName != "TCPIP0");
        }

        /// <summary>
        /// Indicates whether the current state of this
        /// view model allows the 'accept' operation to occur.
        /// </summary>
        /// <returns>
        /// True if accept is allowed, false otherwise.
        /// </returns>
        public override bool CanAccept()
        {
            return base.CanAccept() && !ConnectTimeoutMs.HasError && !MaximumTimeout.HasError && !ClientDeltaTimeout.HasError;
        }
    }
}
