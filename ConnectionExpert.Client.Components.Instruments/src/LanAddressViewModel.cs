using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Represents the view model for a LAN address, providing properties and behavior required for UI interaction and
    /// data binding in the application's network address management view.
    /// </summary>
    /// <remarks>This class supports change notification for UI updates and initializes its properties
    /// based on the provided address model. It is commonly used in scenarios where LAN addresses need to be displayed,
    /// selected, or managed within a WPF application.</remarks>
    public class LanAddressViewModel : AddressViewModel
    {
        internal const string HiSlip = "HiSLIP";
        internal const string Socket = "SOCKET";
        internal const string Vxi11 = "VXI-11";

        private string mName = string.Empty;
        private string mHeader = string.Empty;

        public LanAddressViewModel(RawAddressModel model) : base(model)
        {
            if (model.VisaAddress.ToLower().Contains(HiSlip.ToLower()))
            {
                Name = HiSlip;
                Header = HiSlip;
            }
            else if (model.VisaAddress.ToLower().Contains(Socket.ToLower()))
            {
                Name = Socket;
                Header = Socket;
            }
            else
            {
                Name = Vxi11;
                Header = Vxi11;
            }
        }

        public string Name
        {
            get
            {
                return mName;
            }

            set
            {
                if (mName != value)
                {
                    mName = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string Header
        {
            get
            {
                return mHeader;
            }

            set
            {
                if (mHeader != value)
                {
                    mHeader = value;
                    OnPropertyChanged(nameof(Header));
                }
            }
        }
    }
}
