using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for VxiFirewireEditView.xaml
    /// </summary>
    public partial class VxiFirewireEditView : UserControl
    {
        public VxiFirewireEditView()
        {
            InitializeComponent();
        }
    }
}
