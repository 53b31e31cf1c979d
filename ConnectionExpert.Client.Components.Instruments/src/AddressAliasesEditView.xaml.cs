/*
 * Code-behind for the address aliases edit view; its constructor only loads the control's XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for AddressAliasesEditView.xaml
    /// </summary>
    public partial class AddressAliasesEditView : UserControl
    {
        public AddressAliasesEditView()
        {
            InitializeComponent();
        }
    }
}
