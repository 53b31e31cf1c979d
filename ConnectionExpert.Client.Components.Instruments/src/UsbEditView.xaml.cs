using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for UsbEditView.xaml
    /// </summary>
    public partial class UsbEditView : UserControl
    {
        public UsbEditView()
        {
            InitializeComponent();
        }
    }
}
