using System.Windows.Controls;
using ConnectionExpert.Client.InstrumentShared;
using Keysight.CustomUiAgentInterfaces;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>Interaction logic for GpibUsbEditView.xaml</summary>
    public partial class GpibUsbEditView : UserControl
    {
        /// <summary>
        /// Initialize a new instance of GpibUsbEditView class
        /// </summary>
        public GpibUsbEditView()
        {
            InitializeComponent();
        }
    }

}
