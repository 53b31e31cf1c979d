using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for AliasView.xaml
    /// </summary>
    public partial class AliasView : UserControl
    {
        public AliasView()
        {
            InitializeComponent();
        }
    }
}
