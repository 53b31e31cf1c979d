using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Interaction logic for Option488View.xaml
    /// </summary>
    public partial class Option488View : UserControl
    {
        /// <summary>
        /// Constructor. This is the empty constructor.
        /// </summary>
        public Option488View()
        {
            InitializeComponent();
        }
    }
}
