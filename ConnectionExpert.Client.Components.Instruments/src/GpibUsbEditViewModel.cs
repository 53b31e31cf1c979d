using System;
using Connectivity.Common;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using Keysight.Ccl.Wsl;

namespace ConnectionExpert.Client.Components.Instruments
{
    public sealed class GpibUsbEditViewModel : GpibPciEditViewModel
    {
        public GpibUsbEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            DeviceName = "USB/GPIB interface";
            AgentName = "IoAgentGpibUsb";
        }

        public override bool IsEditMode()
        {
            return DeviceName.StartsWith("USB/GPIB");
        }

        protected override void GenerateHeader()
        {
            if (InViewMode == false)
            {
                if (IsEditMode())
                    Header = ResourceProvider.GetString("HeaderGpibUsbEdit");
                else
                    Header = ResourceProvider.GetString("HeaderGpibUsbEdit");
            }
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
            DeviceName = "USB/GPIB interface".Combine(" ").Combine(model.VisaName);

            // perform the rest of the load
            OnLoad();
        }

        public override bool IsSystemControllerVisible
        {
            get { return false; }
        }

        /// <summary>
        /// Get the help topic.
        /// </summary>
        /// <returns>The help topic.</returns>
        public override string GetHelpTopic()
        {
            if (IsEdit) return "GpibUsbIntfc";
            return null;
        }
    }
}
