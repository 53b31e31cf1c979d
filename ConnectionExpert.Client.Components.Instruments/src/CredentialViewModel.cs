/*
 * Holds one credential string for binding, with validation flags and an error message. Each setter
 * raises a change notification only when the new value differs, so assigning the same value again
 * is silent. SetValue writes the backing field directly and raises no notification, so bound views
 * do not see values set through it.
 */
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class CredentialViewModel : NotifyChangeViewModel, INotifyValidation
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, until the string overload, Value
        /// or SetValue assigns it.
        /// </summary>
        private string mCred;
        private string mErrorMessage = string.Empty;
        private bool mHasError;
        private bool mValidate;

        public CredentialViewModel()
        {

        }
        public CredentialViewModel(string cred)
            : this()
        {
            // Assigned to the field rather than through Value, so construction raises no change
            // notification.
            mCred = cred;
        }
        public string Value
        {
            get
            {
                return mCred;
            }
            set
            {
                // Plain string equality, so a change of letter case alone still counts as a change
                // and notifies.
                if (mCred != value)
                {
                    mCred = value;
                    OnPropertyChanged("Value");
                }
            }
        }
        public bool Validate
        {
            get { return mValidate; }

            set
            {
                if (mValidate != value)
                {
                    mValidate = value;
                    OnPropertyChanged("Validate");
                }
            }
        }
        public string ErrorMessage
        {
            get { return mErrorMessage; }
            set
            {
                if (mErrorMessage != value)
                {
                    mErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public bool HasError
        {
            get
            {
                return mHasError;
            }
            set
            {
                if (mHasError != value)
                {
                    mHasError = value;
                    OnPropertyChanged("HasError");
                }
            }
        }

        /// <summary>
        /// This is for unit test usage only
        /// </summary>
        public void SetValue(string cred)
        {
            mCred = cred;
        }

    }
}
