/*
 * WPF user control code-behind whose constructor only loads the layout defined in its XAML markup.
 */
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Chassis
{
    public partial class ChassisTriggersView : UserControl
    {
        // --------------------------------------------------------------------
        #region Constructor
        // --------------------------------------------------------------------

        public ChassisTriggersView()
        {
            // Without this generated call the control stays empty and its named XAML elements
            // remain null.
            InitializeComponent();
        }

        #endregion
    }
}
