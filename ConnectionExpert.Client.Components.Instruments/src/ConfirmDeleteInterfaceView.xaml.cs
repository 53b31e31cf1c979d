/*
 * Code-behind for the interface delete-confirmation view. Its constructor only loads the
 * XAML-defined layout through InitializeComponent, and it adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for ConfirmDeleteInterfaceView.xaml
    /// </summary>
    public partial class ConfirmDeleteInterfaceView : UserControl
    {
        public ConfirmDeleteInterfaceView()
        {
            InitializeComponent();
        }
    }
}
