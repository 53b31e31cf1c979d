using System.Windows.Controls;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation.Shared;
using Keysight.CustomUiAgentInterfaces;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for GpibNiEditView.xaml
    /// </summary>
    public partial class GpibNiEditView : UserControl
    {
      
        /// <summary>
        /// Initialize a new instance of GpibNiEditView class
        /// </summary>
        public GpibNiEditView()
        {
            InitializeComponent();
        }
    }
}
