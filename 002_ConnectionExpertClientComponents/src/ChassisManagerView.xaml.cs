using System.Windows.Controls;


namespace ConnectionExpert.Client.Components.Chassis {

    public partial class ChassisManagerView : UserControl {

        public ChassisManagerView() {
            InitializeComponent();
        } // End of constructor

    } // End of partial class

} // End of namespace
