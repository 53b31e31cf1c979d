/*
 * Builds one message for a view by appending the dependencies' Dependents value to a localized
 * label looked up by resource key. The result is exposed as a bindable property that notifies only
 * on change.
 */
using Connectivity.Presentation;
using System.Text;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class InterfaceDependenciesViewModel : ViewModel
    {
        private string mMessage = string.Empty;

        public InterfaceDependenciesViewModel(IInterfaceDependencies dependencies)
        {
            var sb = new StringBuilder();
            sb.Append(SR.GetString("LabelMessageInterfaceDependencies")).Append(dependencies.Dependents);
            Message = sb.ToString();
        }
        #region Public Property
        public string Message
        {
            get { return mMessage; }
            set
            {
                if (mMessage != value)
                {
                    mMessage = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        #endregion

    }
}
