using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for EnterAddressView.xaml
    /// </summary>
    public partial class EnterAddressView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public EnterAddressView()
        {
            InitializeComponent();
        }
    }
}
