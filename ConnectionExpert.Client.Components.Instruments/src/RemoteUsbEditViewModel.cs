namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System.Linq;
    using System.Threading.Tasks;
    using Connectivity.Common;
    using Connectivity.Presentation;

    /// <summary>
    /// RemoteUsbEditViewModel.
    /// </summary>
    public class RemoteUsbEditViewModel : RemoteInterfaceBaseViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteUsbEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public RemoteUsbEditViewModel(IServiceProvider serviceProvider, IEventAggregator eventAggregator)
            : base(serviceProvider, eventAggregator)
        {
            RemoteInterfaceName = "usb0";
            this.DeviceName = "Remote USB interface";
            AgentName = "IoAgentUsbRemote";
            FindInterfacesCommand.TrySetCommandName("RemoteUsbEditViewModel_FindInterfacesCommand");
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
        
            var allIds = await ApiService.GetAllUsedInterfaceIdsAsync();
            allIds.Filter("USB");
            GenerateAvailableInterfaceList("USB", 1, 254, allIds.VisaIds, this.VisaInterfaceId).ForEach(x => base.AvailableVisaIds.Add(x));            
            allIds.Filter("TCPIP").VisaIds.ForEach(x => this.AvailableTcpipIds.Add(x));
            if (string.IsNullOrEmpty(this.TcpipInterfaceId))
            {
                TcpipInterfaceId = AvailableTcpipIds.FirstOrDefault();
            }
            if (!InViewMode)
            {
                if (IsEditMode())
                {
                    Header = ResourceProvider.GetString("HeaderRemoteUsbEdit");
                }
                else
                {
                    Header = ResourceProvider.GetString("HeaderRemoteUsb");
                }
            }         
        }

        /// <summary>
        /// Returns informaiton about whether or not this page is in 'edit' mode.
        /// </summary>
        /// <returns>
        /// True if editing, false otherwise
        /// </returns>
        public override bool IsEditMode()
        {
            if (this.DeviceName == "Remote USB interface")
            {
                return false;
            }
            else 
            {
                return true;
            }
        }

        /// <summary>
        /// Return the help link according to the remote USB opened through edit or add.
        /// </summary>
        /// <returns>returns help link</returns>
        public string GetHelpLink()
        {
            if (IsEditMode())
            {
                return "Contextual_Topics\\Device_Properties\\edit_remote_usb_interface.htm";
            }
            else
            {
                return "Contextual_Topics\\Device_Properties\\add_remote_usb_interface.htm";
            }
        }

        /// <summary>
        /// Gets the help topic for the add or edit remote USB interface view.
        /// </summary>
        /// <returns>returns help topic</returns>
        public override string GetHelpTopic()
        {
            if (IsEdit)
            {
                return "RemoteUsbIntfc_Edit";
            }
            else
            {
                return "RemoteUsbIntfc_Add";
            }

        }

        /// <summary>
        /// Called when [model changed].
        /// </summary>
        /// <param name="model">The model.</param>
        protected override void OnModelChanged(InstrumentMetadata model)
        {            
            DeviceName = "Remote USB interface".Combine(" ").Combine(model.VisaName);
            OnLoad(); 
        }
    }
}
