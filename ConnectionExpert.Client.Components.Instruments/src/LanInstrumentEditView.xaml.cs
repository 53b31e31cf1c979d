using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for LanInstrumentEditView.xaml
    /// </summary>
    public partial class LanInstrumentEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public LanInstrumentEditView()
        {
            InitializeComponent();
        }
    }
}
