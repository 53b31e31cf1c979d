/*
 * Code-behind for the XAML view; its constructor only loads the markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for SerialInterfaceEditView.xaml
    /// </summary>
    public partial class SerialInterfaceEditView : UserControl
    {
        public SerialInterfaceEditView()
        {
            InitializeComponent();
        }
    }
}
