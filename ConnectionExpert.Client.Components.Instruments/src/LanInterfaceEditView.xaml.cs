using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for LanInterfaceEditView.xaml
    /// </summary>
    public partial class LanInterfaceEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public LanInterfaceEditView()
        {
            InitializeComponent();
        }
    }
}
