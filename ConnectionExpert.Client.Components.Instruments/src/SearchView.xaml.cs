using System.Windows.Controls;


namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for InterfacesSearchView.xaml
    /// </summary>
    public partial class InterfacesSearchView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public InterfacesSearchView()
        {
            InitializeComponent();
        }
    }
}
