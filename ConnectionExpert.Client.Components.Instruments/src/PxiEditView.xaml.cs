using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for PxiEditView.xaml
    /// </summary>
    public partial class PxiEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public PxiEditView()
        {
            InitializeComponent();
        }
    }
}
