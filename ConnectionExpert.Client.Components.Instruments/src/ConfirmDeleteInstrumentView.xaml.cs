/*
 * Code-behind for the instrument delete-confirmation view. Its constructor only loads the
 * XAML-defined layout through InitializeComponent, and it adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for ConfirmDeleteInstrumentView.xaml
    /// </summary>
    public partial class ConfirmDeleteInstrumentView : UserControl
    {
        public ConfirmDeleteInstrumentView()
        {
            InitializeComponent();
        }
    }
}
