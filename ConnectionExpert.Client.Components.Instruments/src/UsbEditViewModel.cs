/*
 * Edit view model for the USB interface, loading UsbInterfaceeMetadata as its model. LoadContent
 * copies the auto-poll flag, VISA and SICL names and logical unit into bindable properties, then
 * fills the choice lists using the ids and LUs the API service reports as used. Saving writes the
 * auto-discover flag back after the base save.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    using Connectivity.Common;

    public class UsbEditViewModel : InstrumentEditViewModel
    {
        private const string DefaultUsbVisaName = "USB0";
        private const string DefaultUsbSiclName = "usb0";
        private bool mAutoDiscover = true;

        public ObservableCollection<int> AvailableLus { get; } = new ObservableCollection<int>();

        public UsbEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            AgentName = "IoAgentUsb";
            DeviceName = "USB Interface";
        }

        #region public properties for binding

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

        #endregion

        #region internal properties

        public UsbInterfaceeMetadata UsbInterface
        {
            // A typed view of the generic Model; LoadRawModel loads it as this metadata type.
            get { return Model.As<UsbInterfaceeMetadata>(); }
        }
        #endregion

        protected override async Task LoadContent()
        {
            await base.LoadContent();

            // Read after base.LoadContent, so the UsbInterface values below come from the loaded
            // model.
            var allIds = await ApiService.GetAllUsedInterfaceIdsAsync();
            var usedLus = await ApiService.GetUsedLusAsync();

            AutoDiscover = UsbInterface.AutoPollForDevices;
            VisaInterfaceId = UsbInterface.VisaName;
            SiclInterfaceId = UsbInterface.Name;
            LogicalUnit = UsbInterface.LU;

            // The "USB" and "usb" prefixes cover numbers 0 to 255, and the current id is passed in
            // with the used ids when each list is built.
            GenerateAvailableInterfaceList("USB", 0, 255, allIds.VisaIds, VisaInterfaceId).ForEach(x => AvailableVisaIds.Add(x));
            GenerateAvailableInterfaceList("usb", 0, 255, allIds.SiclIds, SiclInterfaceId).ForEach(x => AvailableSiclIds.Add(x));

            GenerateAvailableLuList(InstrumentConsts.MinLURange, InstrumentConsts.MaxLUCount, usedLus, LogicalUnit).ForEach(x => AvailableLus.Add(x));

            if (!InViewMode)
            {
                // The header is replaced only outside view mode.
                Header = ResourceProvider.GetString("LabelHeaderEditUsbInterface");
            }
        }

        protected override async Task SaveChanges()
        {
            await base.SaveChanges();
            // The auto-discover flag is written to the metadata after the base save completes.
            UsbInterface.AutoPollForDevices = AutoDiscover;
        }

        public override bool IsEditMode()
        {
            // Reports edit mode unconditionally for this view model.
            return true;
        }

        protected override InstrumentMetadata LoadRawModel()
        {
            return GetModel<UsbInterfaceeMetadata>();
        }
    }
}
