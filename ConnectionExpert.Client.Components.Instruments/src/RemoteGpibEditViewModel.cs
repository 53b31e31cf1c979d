namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// RemoteGpibEditViewModel.
    /// </summary>
    public class RemoteGpibEditViewModel : RemoteInterfaceBaseViewModel, IGpibModelProvider
    {
        private Option488ViewModel mOption488ViewModel;

        private bool mAutoDiscover;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteGpibEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public RemoteGpibEditViewModel(IServiceProvider serviceProvider, IEventAggregator eventAggregator)
            : base(serviceProvider, eventAggregator)
        {
            RemoteInterfaceName = "gpib0";
            mOption488ViewModel = serviceProvider.GetService<Option488ViewModel>();
            this.DeviceName = "Remote GPIB interface";
            AgentName = "IoAgentGpibRemote";
            FindInterfacesCommand.TrySetCommandName("RemoteGpibEditViewModel_FindInterfacesCommand");
        }

        /// <summary>
        /// Gets the auto discover.
        /// </summary>
        /// <value>
        /// The auto discover.
        /// </value>
        public bool AutoDiscover
        {
            get
            {
                return mAutoDiscover;
            }

            set
            {
                if (mAutoDiscover != value)
                {
                    mAutoDiscover = value;
                    OnPropertyChanged("AutoDiscover");
                }
            }
        }

        /// <summary>
        /// 4888 view model.
        /// </summary>
        public Option488ViewModel Option4888ViewModel
        {
            get
            {
                return mOption488ViewModel;
            }
        }

        #region IGpibModelProvider implementation

        /// <summary>
        /// Gets the GPIB model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        GpibInstrumentMetadata IGpibModelProvider.Model
        {
            get
            {
                return this.Model as GpibInstrumentMetadata;
            }
        }
        #endregion
        /// <summary>
        /// loads the content.
        /// </summary>
        /// <returns>task asychronous operation</returns>
        protected async override Task LoadContent()
        {

            await base.LoadContent();
            AutoDiscover = Model.VisaAutoConfig;
            var allIds = await ApiService.GetAllUsedInterfaceIdsAsync();
            allIds.Filter("GPIB");
            var usedLus = await ApiService.GetUsedLusAsync();

            GenerateAvailableInterfaceList("GPIB", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, allIds.VisaIds, this.VisaInterfaceId).ForEach(x => base.AvailableVisaIds.Add(x));
            GenerateAvailableInterfaceList("gpib", InstrumentConsts.MinSiclIDRange, InstrumentConsts.MaxSiclIDCount, allIds.SiclIds, this.SiclInterfaceId).ForEach(x => base.AvailableSiclIds.Add(x));
            GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit).ForEach(x => AvailableLus.Add(x));
            allIds.Filter("TCPIP").VisaIds.ForEach(x => this.AvailableTcpipIds.Add(x));
            if (string.IsNullOrEmpty(this.TcpipInterfaceId))
            {
                TcpipInterfaceId = AvailableTcpipIds.FirstOrDefault();
            }

            await this.Option4888ViewModel.Initialize(this);
            if (!InViewMode)
            {
                if (IsEditMode())
                {
                    Header = ResourceProvider.GetString("HeaderRemoteGpibEdit");
                }
                else
                {
                    Header = ResourceProvider.GetString("HeaderRemoteGpib");
                }
            }
        }

        /// <summary>
        /// Loads the raw model.
        /// </summary>
        /// <returns>
        /// model
        /// </returns>
        protected override InstrumentMetadata LoadRawModel()
        {
            return GetModel<GpibInstrumentMetadata>();
        }

        /// <summary>
        /// edit  view.
        /// </summary>
        /// <returns>return if edit view is visible or not.</returns>
        public override bool IsEditMode()
        {
            if (this.DeviceName == "Remote GPIB interface")
            {
                return false;
            }
            else
            {
                return true;
            }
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
            Model.VisaAutoConfig = AutoDiscover;
            await this.Option4888ViewModel.SaveChanges(this);
        }

        /// <summary>
        /// Gets the help topic for the add or edit remote GPIB interface view.
        /// </summary>
        /// <returns>returns help topic</returns>
        public override string GetHelpTopic()
        {
            if (IsEdit)
            {
                return "RemoteGpibIntfc_Edit";
            }
            else
            {
                return "RemoteGpibIntfc_Add";
            }

        }

        /// <summary>
        /// Called when [model changed].
        /// </summary>
        /// <param name="model">The model.</param>
        protected override void OnModelChanged(InstrumentMetadata model)
        {
            DeviceName = "Remote GPIB interface".Combine(" ").Combine(model.VisaName);
            OnLoad();
        }
    }
}
