using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for UtilityNotInstalledView.xaml
    /// </summary>
    public partial class UtilityNotInstalledView : UserControl
    {
        public UtilityNotInstalledView()
        {
            InitializeComponent();
        }
    }
}
