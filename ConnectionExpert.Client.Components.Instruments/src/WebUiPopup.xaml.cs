/*
 * Holds one Cert string for a popup to bind to. Unlike the other view models here, its setter
 * raises a change notification on every assignment, even when the value is unchanged.
 */
using Connectivity.Presentation;
using System.Windows;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class WebUiPopupViewModel : ViewModel
    {
        #region Members

        private string mCert;
        #endregion

        public WebUiPopupViewModel(string cert)
        {
            mCert = cert;
        }

        #region Public properties
        public string Cert
        {
            get
            {
                return mCert;
            }
            set
            {
                mCert = value;
                OnPropertyChanged("Cert");
            }
        }
        #endregion

    }

}
