/*
 * Edit view model for a local LAN interface entry: the constructor fixes DeviceName, and each load
 * sets a fixed Message after the base loading. Message notifies only when its text changes.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Client.InstrumentShared;
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class LocalHislipEditViewModel : InstrumentEditViewModel
    {
        private string mMessage = string.Empty;

        public LocalHislipEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            DeviceName = "LAN interface";
        }

        protected override void OnLoad()
        {
            base.OnLoad();

            Message = "ZED Software Server";
        }

        public string Message
        {
            get { return mMessage; }
            set
            {
                if (mMessage != value)
                {
                    mMessage = value;
                    OnPropertyChanged("Message");
                }
            }
        }

    }
}
