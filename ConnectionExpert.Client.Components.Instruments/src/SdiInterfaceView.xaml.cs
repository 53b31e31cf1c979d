/*
 * Code-behind for the XAML view; its constructor only loads the markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for SdiInterfaceView.xaml
    /// </summary>
    public partial class SdiInterfaceView : UserControl
    {
        public SdiInterfaceView()
        {
            InitializeComponent();
        }
    }
}
