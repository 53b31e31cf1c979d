/*
 * Code-behind for the GPIB-VXI interface edit view. Its constructor only loads the XAML-defined
 * layout through InitializeComponent, and nothing else.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for GpibVxiInterfaceEditView.xaml
    /// </summary>
    public partial class GpibVxiInterfaceEditView : UserControl
    {
        public GpibVxiInterfaceEditView()
        {
            InitializeComponent();
        }
    }
}
