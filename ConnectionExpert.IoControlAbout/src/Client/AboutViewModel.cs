using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows.Input;

namespace ConnectionExpert.Client
{
    /// <summary>
    /// Allows creation and manipulation of AboutViewModel view model.
    /// </summary>
    public sealed class AboutViewModel : ControlViewModel, IHelpProvider
    {
        private const string FileName = @"Keysight IO Libraries Information.txt";
        private readonly ILogger mLogger;
        private readonly ICopyService mCopyService;
        private string mApplicationImageUri;
        private string mApplicationName;
        private string mApplicationNameSubtitle;
        private string mCopyright;
        private string mVersion;
        private string mApplicationLicenseInformation;
        private string mContent;
        private ICommand mCopyCommand;

        /// <summary>
        /// Creates an instance of view model.
        /// </summary>
        /// <param name="resourceProvider">Resource provider.</param>
        /// <param name="loggerFactory">Logger factory.</param>
        /// <param name="configuration">Configuration.</param>
        /// <param name="copyService">Copy service.</param>
        /// <exception cref="ArgumentNullException">Thrown when resourceProvider is null.</exception>
        public AboutViewModel(IResourceProvider resourceProvider, ILoggerFactory loggerFactory, IConfiguration configuration, ICopyService copyService)
        {
            if (resourceProvider == null)
            {
                throw new ArgumentNullException(nameof(resourceProvider));
            }

            // The logger must exist before ReadAboutContent runs, because that method passes
            // mLogger to the error handler.
            mLogger = loggerFactory.CreateLogger<AboutViewModel>();
            // Kept for CopyCommand, which calls it only when the command executes.
            mCopyService = copyService;

            ApplicationImageUri = @"pack://application:,,,/ConnectionExpert.Client;component/Resources/App.ico";
            // AppTitle reads the "AppTitle" configuration key and falls back to a fixed default
            // title when the key is absent.
            ApplicationName = configuration.AppTitle();
            // With a registry value of 18.1 this gives "Version: 18.1". With no key or value it
            // gives "Version: " with nothing after it.
            ApplicationVersionInformation = $"Version: {GetDORBELIOVersionString()}";

            // Runs last, after mLogger is assigned, so a read error during construction can still
            // be logged.
            Content = ReadAboutContent();
        }

        /// <summary>
        /// Gets or sets application image URI.
        /// </summary>
        public string ApplicationImageUri
        {
            get => mApplicationImageUri;

            set
            {
                // String inequality compares contents, so assigning equal text raises no
                // PropertyChanged event. The same guard appears in every setter below.
                if (mApplicationImageUri != value)
                {
                    mApplicationImageUri = value;
                    OnPropertyChanged(nameof(ApplicationImageUri));
                }
            }
        }

        /// <summary>
        /// Gets or sets application name.
        /// </summary>
        public string ApplicationName
        {
            get => mApplicationName;
            set
            {
                if (mApplicationName != value)
                {
                    mApplicationName = value;
                    OnPropertyChanged(nameof(ApplicationName));
                }
            }
        }

        /// <summary>
        /// Gets or sets application name subtitle.
        /// </summary>
        public string ApplicationNameSubtitle
        {
            get => mApplicationNameSubtitle;
            set
            {
                if (mApplicationNameSubtitle != value)
                {
                    mApplicationNameSubtitle = value;
                    OnPropertyChanged(nameof(ApplicationNameSubtitle));
                }
            }
        }

        /// <summary>
        /// Gets or sets copyright.
        /// </summary>
        public string Copyright
        {
            get => mCopyright;
            set
            {
                if (mCopyright != value)
                {
                    mCopyright = value;
                    OnPropertyChanged(nameof(Copyright));
                }
            }
        }

        /// <summary>
        /// Gets or sets application version information.
        /// </summary>
        public string ApplicationVersionInformation
        {
            get => mVersion;
            set
            {
                if (mVersion != value)
                {
                    mVersion = value;
                    OnPropertyChanged(nameof(ApplicationVersionInformation));
                }
            }
        }

        /// <summary>
        /// Gets or sets application license information.
        /// </summary>
        public string ApplicationLicenseInformation
        {
            get => mApplicationLicenseInformation;
            set
            {
                if (mApplicationLicenseInformation != value)
                {
                    mApplicationLicenseInformation = value;
                    OnPropertyChanged(nameof(ApplicationLicenseInformation));
                }
            }
        }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        public string Content
        {
            get => mContent;
            set
            {
                if (mContent != value)
                {
                    mContent = value;
                    OnPropertyChanged(nameof(Content));
                }
            }
        }

        /// <summary>
        /// Gets the command for copy info.
        /// </summary>
        public ICommand CopyCommand
        {
            get
            {
                // Created on first read and cached. Later reads return the same command instance.
                if (mCopyCommand == null)
                {
                    // The lambda reads Content when the command runs, not when it is built, so it
                    // copies whatever Content holds at that moment.
                    mCopyCommand = new DelegateCommand(() => mCopyService.CopyText(Content));
                }

                return mCopyCommand;
            }
        }

        /// <returns>
        /// Return DORBELIO Version
        /// </returns>
        private string GetDORBELIOVersionString()
        {
            const string productPath = @"SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion";
            const string version = @"CurrentVersion";
            var result = string.Empty;

            // OpenSubKey returns null when the key does not exist. The using block disposes the
            // key handle once the value is read.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productPath))
            {
                if (key != null)
                {
                    // GetValue returns null when the named value is absent. That case is turned
                    // into an empty string below, so callers never see null.
                    result = (string)key.GetValue(version);
                    if (result == null)
                    {
                        result = string.Empty;
                    }
                }
            }

            return result;
        }

        /// <returns>
        /// Returns the About information content
        /// </returns>
        [SuppressMessage("Sonar Code Smell", "S3776", Justification = "Adhering to legacy code.")]
        private string ReadAboutContent()
        {
            // Obtain the file path for IO Library Files
            var keysightFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Keysight\Keysight IO Libraries");
            var filePath = Path.Combine(keysightFolder, FileName);

            var result = string.Empty;
            // When the file is missing, no read is attempted and the content stays empty.
            if (File.Exists(filePath))
            {
                try
                {
                    // Reads the whole file at once using Encoding.Default, the platform default
                    // encoding, rather than detecting the encoding from the file.
                    result = File.ReadAllText(filePath, Encoding.Default);
                }
                catch (Exception ex)
                {
                    // Any exception, for example the file vanishing after the Exists check or
                    // access being denied, is passed to Handle with the logger. The result stays
                    // empty.
                    ex.Handle(mLogger, string.Empty);
                }
            }

            return result;
        }

        /// <returns>
        /// Returns the help topic.
        /// </returns>
        public string GetHelpTopic()
        {
            // A fixed topic key that the IHelpProvider contract returns for this view.
            return "AboutConnectionExpert";
        }
    }
}
