/*
 * Code-behind for the alias manager view; its constructor does nothing beyond loading the XAML
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for AliasManagerView.xaml
    /// </summary>
    public partial class AliasManagerView : UserControl
    {
        public AliasManagerView()
        {
            InitializeComponent();
        }
    }
}
