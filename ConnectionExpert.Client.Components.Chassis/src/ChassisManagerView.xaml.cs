using System.Windows.Controls;
using Connectivity.Presentation;


namespace ConnectionExpert.Client.Components.Chassis {

    public partial class ChassisManagerView : UserControl {

        public ChassisManagerView() {
            InitializeComponent();
            // The view runs its view model's LoadedCommand: the manager loads the chassis when it is shown.
            Loaded += (sender, e) => (DataContext as ControlViewModel)?.LoadedCommand.Execute(null);
        } // End of constructor

    } // End of partial class

} // End of namespace
