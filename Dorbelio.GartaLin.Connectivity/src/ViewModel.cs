/*
 * Base of this tool's view models: raises PropertyChanged for the property name a setter passes in.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System.ComponentModel;

    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Handler for NodeViewModel.PCIBridgeSelected.
    /// </summary>
    public delegate void PCIBridgeSelectedHandler(object sender, PCIBridgeSelectedEventArg arg);
}
