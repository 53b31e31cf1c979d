/*
 * Code-behind for the XAML view; its constructor only loads the markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for LocalHislipEditView.xaml
    /// </summary>
    public partial class LocalHislipEditView : UserControl
    {
        public LocalHislipEditView()
        {
            InitializeComponent();
        }
    }
}
