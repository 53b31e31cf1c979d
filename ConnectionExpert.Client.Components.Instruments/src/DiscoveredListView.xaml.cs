using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for DiscoveredListView.xaml
    /// </summary>
    public partial class DiscoveredListView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public DiscoveredListView()
        {
            InitializeComponent();
        }
    }
}
