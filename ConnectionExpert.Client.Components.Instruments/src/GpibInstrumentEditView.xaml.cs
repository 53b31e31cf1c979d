using System.Windows.Controls;


namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for GpibInstrumentEditView.xaml
    /// </summary>
    public partial class GpibInstrumentEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public GpibInstrumentEditView()
        {
            InitializeComponent();
        }
    }
}
