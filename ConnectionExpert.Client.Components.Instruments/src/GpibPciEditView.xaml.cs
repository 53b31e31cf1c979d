using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    #region views
    /// <summary>
    /// Interaction logic for GpibPciEditView.xaml
    /// </summary>
    public partial class GpibPciEditView : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public GpibPciEditView()
        {
            InitializeComponent();
        }
    }
    #endregion
}
