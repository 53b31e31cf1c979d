namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// TimeoutViewModel.
    /// </summary>
    public class TimeoutViewModel : NotifyChangeViewModel, INotifyValidation
    {
        private bool mInViewMode;

        private int mTimeout;

        private bool mHasError;

        private string mErrorMessage = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeoutViewModel"/> class.
        /// </summary>
        public TimeoutViewModel() 
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeoutViewModel"/> class.
        /// </summary>
        /// <param name="timeout">timeout.</param>
        public TimeoutViewModel(int timeout)
            : this()
        {
            mTimeout = timeout;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [in view mode].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [in view mode]; otherwise, <c>false</c>.
        /// </value>
        public bool InViewMode
        {
            get
            {
                return mInViewMode;
            }

            set
            {
                if (mInViewMode != value)
                {
                    mInViewMode = value;
                    OnPropertyChanged("InViewMode");
                }
            }
        }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        public int Timeout
        {
            get
            {
                return mTimeout;
            }

            set
            {
                if (mTimeout != value)
                {
                    mTimeout = value;
                    OnPropertyChanged("Timeout");
                }
            }
        }

        #region INotifyValidation Members

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage
        {
            get
            {
                return mErrorMessage;
            }

            set
            {
                if (mErrorMessage != value)
                {
                    mErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [has error].
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has error; otherwise, <c>false</c>.
        /// </value>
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

        #endregion
    }
}
