/*
 * Code-behind for the GPIB-VXI instrument edit view. Its constructor only loads the XAML-defined
 * layout through InitializeComponent, and nothing else.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for GpibVxiEditView.xaml
    /// </summary>
    public partial class GpibVxiEditView : UserControl
    {
        public GpibVxiEditView()
        {
            InitializeComponent();
        }
    }
}
