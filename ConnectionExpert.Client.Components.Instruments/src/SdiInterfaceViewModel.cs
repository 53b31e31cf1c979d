/*
 * Loads an interface's details by stripping a marker from DeviceName to get its VISA address and
 * copying the matching entry from the interface repository into the model.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ConnectionExpert.Client.Components.Instruments
{
    using Connectivity.Common;

    public class SdiInterfaceViewModel : InstrumentEditViewModel
    {
        private const string SdiInterface = "_SdiInterface_";

        public SdiInterfaceViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            // DeviceName starts as the bare marker; LoadRawData removes the marker and trims, so
            // "_SdiInterface_ GPIB0" yields "GPIB0".
            DeviceName = SdiInterface;
        }

        protected override async Task LoadRawData()
        {
            await base.LoadRawData();
            var visaInterfaceId = DeviceName.Replace(SdiInterface, string.Empty).Trim();
            // Takes the first interface whose VisaAddress matches exactly; if none matches, the
            // model keeps what the base load gave it and VisaInterfaceId takes that address.
            var interfaceModel = (from x in ServiceProvider.GetService<IInterfaceRepository>().GetInterfaces()
                                  where x.VisaAddress == visaInterfaceId
                                  select x).FirstOrDefault();
            if (interfaceModel != null)
            {
                Model.PersistentId = interfaceModel.PersistentId;
                Model.VisaAddress = interfaceModel.VisaAddress;
                // The VISA name is set to the address as well.
                Model.VisaName = interfaceModel.VisaAddress;
            }
            VisaInterfaceId = Model.VisaAddress;
        }
    }
}
