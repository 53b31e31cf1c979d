using System.Text;

using ConnectionExpert.Client.Framework;
using Connectivity.Presentation;

using SR = ConnectionExpert.Client.InstrumentShared.Properties.Resources;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides the information required to display the UtilityNotInstalledControl (for RawLanAddressControl) and the UtilityNotInstalledDialog (for RawLanAddressDialog).
    /// </summary>
    public class UtilityNotInstalledViewModel : ViewModel
    {
        #region Class Data Members

        private string mAppDownloadLabel = string.Empty;

        private string mAppDownloadUrl = string.Empty;

        private string mAppName = string.Empty;

        private string mMessage = string.Empty;

        private System.IServiceProvider mServiceProvider;

        private string mTitle = string.Empty;
        
        private readonly IResourceProvider mResourceProvider;

        #endregion

        #region Constructors    

        /// <summary>
        /// Initializes a new instance of the <see cref="UtilityNotInstalledViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service container for the application.</param>
        /// <exception cref="System.ArgumentNullException">Each argument (i.e. any <see langword="null"/> reference) within the serviceProvider parameter will cause an System.ArgumentNullException.</exception>
        public UtilityNotInstalledViewModel(System.IServiceProvider serviceProvider, IResourceProvider resourceProvider)
        {
            if (serviceProvider == null)
            {
                throw new System.ArgumentNullException("serviceProvider");
            }

            if(resourceProvider == null)
                throw new System.ArgumentNullException("resourceProvider");

            mServiceProvider = serviceProvider;
            mResourceProvider = resourceProvider;

        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the service container for the application.
        /// </summary>
        public System.IServiceProvider ServiceProvider
        {
            get
            {
                return mServiceProvider;
            }
        }

        /// <summary>
        /// Gets or sets the name of the application to be displayed.
        /// </summary>
        /// <value>
        /// The name of the application to be displayed.
        /// </value>
        public string AppName
        {
            get
            {
                return mAppName;
            }

            set
            {
                if (mAppName != value)
                {
                    mAppName = value;
                    OnPropertyChanged("AppName");
                    UpdateContent();
                }
            }
        }

        /// <summary>
        /// Gets or sets the download URL of the application.
        /// </summary>
        /// <value>
        /// The download URL.
        /// </value>
        public string AppDownloadUrl
        {
            get
            {
                return mAppDownloadUrl;
            }

            set
            {
                if (mAppDownloadUrl != value)
                {
                    mAppDownloadUrl = value;
                    OnPropertyChanged("AppDownloadUrl");
                    UpdateContent();
                }
            }
        }

        /// <summary>
        /// Gets or sets the display value for the download URL.
        /// </summary>
        /// <value>
        /// Display value for the download URL.
        /// </value>
        public string AppDownloadLabel
        {
            get
            {
                return mAppDownloadLabel;
            }

            set
            {
                if (mAppDownloadLabel != value)
                {
                    mAppDownloadLabel = value;
                    OnPropertyChanged("AppDownloadLabel");
                }
            }
        }

        /// <summary>
        /// Gets or sets the title for the control/dialog.
        /// </summary>
        public string Title
        {
            get
            {
                return mTitle;
            }

            set
            {
                if (mTitle != value)
                {
                    mTitle = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Gets or sets the message for the control/dialog.
        /// </summary>
        public string Message
        {
            get
            {
                return mMessage;
            }

            set
            {
                if (mMessage != value)
                {
                    mMessage = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        #endregion Properties

        #region Class Methods

        private string GenerateTitle()
        {
            var sb = new StringBuilder();
            sb.Append(AppName).Append(" ").Append(SR.GetString("LabelMessageNotInstalled"));
            return sb.ToString();
        }

        private string GenerateMessage()
        {
            var sb = new StringBuilder();
            sb.Append(AppName).Append(" ").Append(SR.GetString("LabelMessageDownload"));
            return sb.ToString();
        }

        private void UpdateContent()
        {
            Title = GenerateTitle();
            Message = GenerateMessage();
            AppDownloadLabel = string.Format("{0}{1}", mResourceProvider.GetString("PrefixDownload"), AppName);
        }

        #endregion Class Methods
    }
}
