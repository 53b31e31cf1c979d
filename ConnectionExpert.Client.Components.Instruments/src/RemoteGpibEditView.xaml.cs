using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for RemoteGpibEditView.xaml
    /// </summary>
    public partial class RemoteGpibEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public RemoteGpibEditView()
        {
            InitializeComponent();
        }
    }
}
