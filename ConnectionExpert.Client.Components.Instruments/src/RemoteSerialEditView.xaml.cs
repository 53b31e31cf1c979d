using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for RemoteSerialEditView.xaml
    /// </summary>
    public partial class RemoteSerialEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public RemoteSerialEditView()
        {
            InitializeComponent();
        }
    }
}
