namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using ConnectionExpert.DataContracts;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Connectivity.Common;
    using Connectivity.Presentation;

    /// <summary>
    /// RemoteSerialEditViewModel.
    /// </summary>
    public class RemoteSerialEditViewModel : RemoteInterfaceBaseViewModel
    {
        private bool mAutoIdentify;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteSerialEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public RemoteSerialEditViewModel(IServiceProvider serviceProvider, IEventAggregator eventAggregator)
            : base(serviceProvider, eventAggregator)
        {
            this.DeviceName = "Remote serial instrument";
            AgentName = "IoAgentAsrlRemote";
            RemoteInterfaceName = "COM1";
            FindInterfacesCommand.TrySetCommandName("RemoteSerialEditViewModel_FindInterfacesCommand");
        }

        /// <summary>
        /// Gets or sets a value indicating whether to auto identify the device or not.
        /// </summary>
        /// <value>
        /// true to auto identify the device, false otherwise.
        /// </value>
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
        /// Gets the serial model.
        /// </summary>
        /// <value>
        /// The serial model.
        /// </value>
        private SerialInterfaceMetadata SerialModel
        {
            get
            {
                return Model as SerialInterfaceMetadata;
            }
        }       
        
        /// <summary>
        /// loads content
        /// </summary>
        /// <returns>task asychronous operation</returns>
        protected async override Task LoadContent()
        {
            await base.LoadContent();
            AutoIdentify = SerialModel.DeviceAutoIdentify;
            var allIds = await ApiService.GetAllUsedInterfaceIdsAsync();
            GenerateAvailableInterfaceList("ASRL", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, allIds.VisaIds, this.VisaInterfaceId).ForEach(x => base.AvailableVisaIds.Add(x));            
            allIds.Filter("TCPIP").VisaIds.ForEach(x => this.AvailableTcpipIds.Add(x));
            if (string.IsNullOrEmpty(this.TcpipInterfaceId))
            {
                TcpipInterfaceId = AvailableTcpipIds.FirstOrDefault();
            }

            if (!InViewMode)
            {
                if (IsEditMode())
                {
                    Header = ResourceProvider.GetString("HeaderRemoteAsrlEdit");
                }
                else
                {
                    Header = ResourceProvider.GetString("HeaderRemoteAsrl");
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
            return GetModel<SerialInterfaceMetadata>();
        }

        /// <summary>
        /// Returns informaiton about whether or not this page is in 'edit' mode.
        /// </summary>
        /// <returns>
        /// True if editing, false otherwise
        /// </returns>
        public override bool IsEditMode()
        {
            if (this.DeviceName == "Remote serial instrument")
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
            SerialModel.DeviceAutoIdentify = AutoIdentify;
        }

        /// <summary>
        /// Return the help link according to the remmote serial opened through edit or add.
        /// </summary>
        /// <returns>returns help link</returns>
        public string GetHelpLink()
        {
            if (IsEditMode())
            {
                return "Contextual_Topics\\Device_Properties\\edit_remote_serial_interface.htm";
            }
            else
            {
                return "Contextual_Topics\\Device_Properties\\add_remote_serial_interface.htm";
            }
        }

        /// <summary>
        /// Gets the help topic for the add or edit remote serial interface view.
        /// </summary>
        /// <returns>returns help topic</returns>
        public override string GetHelpTopic()
        {
            if (IsEdit)
            {
                return "RemoteAsrlIntfc_Edit";
            }
            else
            {
                return "RemoteAsrlIntfc_Add";
            }

        }

        /// <summary>
        /// Called when [model changed].
        /// </summary>
        /// <param name="model">The new model</param>
        protected override void OnModelChanged(InstrumentMetadata model)
        {            
            DeviceName = "Remote serial instrument".Combine(" ").Combine(model.VisaName);
            OnLoad();
        }
    }
}
