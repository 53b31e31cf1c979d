namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;
    using Microsoft.Win32;

    /// <summary>
    /// UpdateController is the server-side entity that helps with version update tasks.
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.WebUpdate{ModelDorbelioVersionUpdate}" />
    /// <seealso cref="ConnectionExpert.Server.Components.VersionUpdater.IDorbelioVersionUpdateController" />
    /// <seealso cref="ConnectionExpert.Server.Framework.IInternalAgent" />
    /// <inheritdoc />
    /// <seealso cref="IDorbelioVersionUpdateController" />
    public class DorbelioVersionUpdateController : WebUpdate<ModelDorbelioVersionUpdate>, IDorbelioVersionUpdateController, IInternalAgent
    {
        /// <summary>
        /// The default install name.
        /// </summary>
        private const string DefaultInstallName = "default";

        /// <summary>
        /// The device input/output configuration.
        /// </summary>
        private IDeviceIoConfig _deviceIoConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="DorbelioVersionUpdateController" /> class.
        /// </summary>
        /// <param name="nonconfigDataManager">The nonconfig data manager.</param>
        /// <param name="deviceIoConfig">The device input/output configuration.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <exception cref="ArgumentNullException"><paramref name="nonconfigDataManager" /> is <see langword="null" />.</exception>
        public DorbelioVersionUpdateController(
            INonconfigDataStore nonconfigDataManager,
            IDeviceIoConfig deviceIoConfig,
            ILoggerFactory loggerFactory)
            : base(
                  nonconfigDataManager,
                  loggerFactory,
                  "DorbelioUpdateChecksDisabled")
        {
            this._deviceIoConfig = deviceIoConfig;

            this.IsNewVersionAvailable = false;

            Version v = Environment.OSVersion.Version;
            DorbelioVersionUpdateController.InstalledOs = string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            DorbelioVersionUpdateController.Bits = Marshal.SizeOf(typeof(IntPtr)) > 4 ? "64" : "32";
            this.InstalledDorbelioVersion = string.Empty;
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion"))
            {
                if (regKey != null)
                {
                    this.InstalledDorbelioVersion = (string)regKey.GetValue("CurrentVersion") ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this DorbelioVersionUpdateController instance should skip DorbelioUpdate.
        /// </summary>
        /// <value>
        /// <c>true</c> if [skip DorbelioUpdate]; otherwise, <c>false</c>.
        /// </value>
        public bool SkipDorbelioUpdate
        {
            get
            {
                string skippedVersion = this.NonConfigDataManager.GetNonconfigData().GetDorbelioInfo("DorbelioUpdateSkippedVersion", string.Empty);
                return skippedVersion.Length > 0 && skippedVersion == this.AvailableDorbelioVersion;
            }

            set
            {
                string skippedVersion = string.Empty;
                if (value)
                {
                    skippedVersion = this.AvailableDorbelioVersion;
                }

                NonconfigData nonconfigData = this.NonConfigDataManager.GetNonconfigData();
                nonconfigData.AddDorbelioInfo("DorbelioUpdateSkippedVersion", skippedVersion);

                this.NonConfigDataManager.SaveNonconfigData(nonconfigData);
            }
        }

        /// <summary>
        /// Gets or sets the installed DORBELIO version.
        /// </summary>
        /// <value>
        /// The installed DORBELIO version.
        /// </value>
        public string InstalledDorbelioVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a new version is available.
        /// </summary>
        /// <value>
        /// <c>true</c> if a new version is available; otherwise, <c>false</c>.
        /// </value>
        private bool IsNewVersionAvailable { get; set; }

        /// <summary>
        /// Gets the available DORBELIO version.
        /// </summary>
        /// <value>
        /// The available DORBELIO version.
        /// </value>
        private string AvailableDorbelioVersion
        {
            get
            {
                if (this.NewVersion == null || string.IsNullOrEmpty(this.NewVersion.Version))
                {
                    return string.Empty;
                }

                return this.NewVersion.Version;
            }
        }

        /// <summary>
        /// Gets the available DORBELIO version readme URL.
        /// </summary>
        /// <value>
        /// The available DORBELIO version readme URL.
        /// </value>
        private string AvailableDorbelioVersionReadmeUrl
        {
            get
            {
                if (this.NewVersion == null || string.IsNullOrEmpty(this.NewVersion.ReadmeUrl))
                {
                    return string.Empty;
                }

                return this.NewVersion.ReadmeUrl;
            }
        }

        /// <summary>
        /// Gets the available DORBELIO version download URL.
        /// </summary>
        /// <value>
        /// The available DORBELIO version download URL.
        /// </value>
        private string AvailableDorbelioVersionDownloadUrl
        {
            get
            {
                if (this.NewVersion == null || string.IsNullOrEmpty(this.NewVersion.DownloadUrl))
                {
                    return string.Empty;
                }

                return this.NewVersion.DownloadUrl;
            }
        }

        /// <summary>
        /// Gets or sets the bits.
        /// </summary>
        /// <value>
        /// The bits.
        /// </value>
        private static string Bits { get; set; }

        /// <summary>
        /// Gets or sets the installed OS.
        /// </summary>
        /// <value>
        /// The installed OS.
        /// </value>
        private static string InstalledOs { get; set; }

        /// <summary>
        /// Gets or sets the new version, if any.
        /// </summary>
        /// <value>
        /// The new version.
        /// </value>
        private DownloadRecord NewVersion { get; set; }

        /// <summary>
        /// Starts the background processing functionality of this agent.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        void IInternalAgent.StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() => this.TimedDiscovery(cancellationToken, "DorbelioUpdateWebUrl", "https://www.keysight.com/find/iosuiteversioninfo"));
        }

        /// <summary>
        /// Initializes this agent.
        /// </summary>
        void IInternalAgent.Initialize()
        {
        }

        /// <summary>
        /// Retrieves the version update model.
        /// </summary>
        /// <returns>VersionUpdateModel for the operation.</returns>
        public VersionUpdateModel GetVersionUpdateModel()
        {
            return new VersionUpdateModel
            {
                IsNewDorbelioVersionAvailable = this.IsNewVersionAvailable,
                InstalledDorbelioVersion = this.InstalledDorbelioVersion,
                AvailableDorbelioVersion = this.AvailableDorbelioVersion,
                AvailableDorbelioVersionDownloadUrl = this.AvailableDorbelioVersionDownloadUrl,
                AvailableDorbelioVersionReadmeUrl = this.AvailableDorbelioVersionReadmeUrl,
                SkipVersion = this.SkipDorbelioUpdate,
                SuppressChecks = this.GetSuppressDorbelioUpdateChecks(),
                DisableChecks = this.DisableDorbelioUpdateChecks,
            };
        }

        /// <summary>
        /// Retrieves the value map.
        /// </summary>
        /// <returns>Value map.</returns>
        public IMetaDictionary GetVersionUpdateArgMap()
        {
            MetaDictionary map = new MetaDictionary();

            map.Add("DorbelioIsNewVersionAvailable", this.IsNewVersionAvailable);
            map.Add("DorbelioUpdateInstalledVersion", this.InstalledDorbelioVersion);
            map.Add("DorbelioUpdateAvailableVersion", this.AvailableDorbelioVersion);
            map.Add("DorbelioUpdateAvailableVersionReadmeUrl", this.AvailableDorbelioVersionReadmeUrl);
            map.Add("DorbelioUpdateAvailableVersionDownloadUrl", this.AvailableDorbelioVersionDownloadUrl);
            map.Add("DorbelioUpdateSkipVersion", this.SkipDorbelioUpdate);
            map.Add("DorbelioUpdateDisableChecks", this.DisableDorbelioUpdateChecks);
            map.Add("DorbelioUpdateSuppressChecks", this.GetSuppressDorbelioUpdateChecks());

            return map;
        }

        /// <summary>
        /// Gets whether to disable version update checks.
        /// </summary>
        /// <returns>True if update checks are disabled; false otherwise.</returns>
        protected override bool GetDisableDorbelioUpdateChecks()
        {
            return this.GetSuppressDorbelioUpdateChecks() || base.GetDisableDorbelioUpdateChecks();
        }

        /// <summary>
        /// Gets whether to suppress version update checks.
        /// </summary>
        /// <returns>True if update checks are suppressed; false otherwise.</returns>
        private bool GetSuppressDorbelioUpdateChecks()
        {
            return this._deviceIoConfig != null && this._deviceIoConfig.SuppressVersionUpdateChecks;
        }

        /// <summary>
        /// Processes an XML document containing the incoming model data from the discovery URL.
        /// </summary>
        /// <param name="document">Document from the service.</param>
        /// <returns>Model present from this update.</returns>
        protected override ModelDorbelioVersionUpdate ProcessXml(XmlDocument document)
        {
            if (document == null)
            {
                this.IsNewVersionAvailable = false;
                return null;
            }

            try
            {
                XmlNode doc = document.DocumentElement;
                if (doc == null)
                {
                    this.IsNewVersionAvailable = false;
                    return null;
                }

                ModelDorbelioVersionUpdate model = new ModelDorbelioVersionUpdate();
                ExtractVersions(doc, model);
                ExtractCompatibility(doc, model);

                return model;
            }
            catch (Exception ex)
            {
                if (this.Logger != null)
                {
                    this.Logger.LogInformation(ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the versions from the incoming document.
        /// </summary>
        /// <param name="doc">Document from the service.</param>
        /// <param name="model">Version model into which to put the extracted data.</param>
        private void ExtractVersions(XmlNode doc, ModelDorbelioVersionUpdate model)
        {
            if (doc == null || model == null)
            {
                return;
            }

            XmlNodeList records = doc.SelectNodes("./SupportedVersions/DownloadRecord");
            if (records == null)
            {
                return;
            }

            foreach (XmlNode record in records)
            {
                string name = this.GetAttribute(record, "name");

                DownloadRecord item = new DownloadRecord
                {
                    Name = name,
                    Version = this.GetAttribute(record, "version"),
                    FrameworkVersion = this.GetAttribute(record, "frameworkVersion"),
                    DownloadUrl = this.GetAttribute(record, "downloadUrl"),
                    ReadmeUrl = this.GetAttribute(record, "readmeUrl")
                };

               model.DownloadRecords.Add(name, item);
            }
        }

        /// <summary>
        /// Extracts the compatibilities from the incoming model.
        /// </summary>
        /// <param name="doc">Document from the service.</param>
        /// <param name="model">Version model into which to put the extracted data.</param>
        private void ExtractCompatibility(XmlNode doc, ModelDorbelioVersionUpdate model)
        {
            if (doc == null || model == null)
            {
                return;
            }

            XmlNodeList records = doc.SelectNodes("./SpecificCompatibilities/Compatibility");
            if (records == null)
            {
                return;
            }

            foreach (XmlNode record in records)
            {
                CompatibilityRecord item = new CompatibilityRecord
                {
                    Os = this.GetAttribute(record, "os"),
                    Bits = this.GetAttribute(record, "bits"),
                    InstalledVersion = this.GetAttribute(record, "installedVersion"),
                    BestVersion = this.GetAttribute(record, "bestVersion")
                };

                model.Compatibilities.Add(item);
            }
        }

        /// <summary>
        /// Processes the incoming model information from the web.
        /// </summary>
        /// <param name="newModel">The new model to process.</param>
        protected override void ProcessModelInfo(ModelDorbelioVersionUpdate newModel)
        {
            if (newModel == null || string.IsNullOrEmpty(this.InstalledDorbelioVersion))
            {
                this.IsNewVersionAvailable = false;
                return;
            }

            // look for the best fit at this time
            string match = this.GetMatch(newModel);
            if (string.IsNullOrEmpty(match))
            {
                match = DefaultInstallName;
            }

            // get the download info
            this.GetDownload(newModel, match);

            if (this.NewVersion == null)
            {
                this.IsNewVersionAvailable = false;
                return;
            }

            Version av = new Version(this.AvailableDorbelioVersion);
            Version iv = new Version(this.InstalledDorbelioVersion);

            this.IsNewVersionAvailable = (iv.CompareTo(av) < 0) && !this.SkipDorbelioUpdate;
        }

        /// <summary>
        /// Gets the download.
        /// </summary>
        /// <param name="newModel">The new model.</param>
        /// <param name="matchCandidate">The match candidate.</param>
        private void GetDownload(ModelDorbelioVersionUpdate newModel, string matchCandidate)
        {
            this.NewVersion = null;

            if (newModel.DownloadRecords.ContainsKey(matchCandidate))
            {
                this.NewVersion = newModel.DownloadRecords[matchCandidate];
            }
        }

        /// <summary>
        /// Gets the match.
        /// </summary>
        /// <param name="newModel">The new model.</param>
        /// <returns>Match string.</returns>
        private string GetMatch(ModelDorbelioVersionUpdate newModel)
        {
            string match = newModel.Compatibilities.Where(m => (m.InstalledVersion == this.InstalledDorbelioVersion) && m.Os == DorbelioVersionUpdateController.InstalledOs && m.Bits == DorbelioVersionUpdateController.Bits).Select(m => m.BestVersion).FirstOrDefault();
            if (string.IsNullOrEmpty(match))
            {
                match = newModel.Compatibilities.Where(m => (m.InstalledVersion == this.InstalledDorbelioVersion) && m.Bits == DorbelioVersionUpdateController.Bits).Select(m => m.BestVersion).FirstOrDefault();
                if (string.IsNullOrEmpty(match))
                {
                    match = newModel.Compatibilities.Where(m => (m.InstalledVersion == this.InstalledDorbelioVersion)).Select(m => m.BestVersion).FirstOrDefault();
                }
            }

            return match ?? string.Empty;
        }

        /// <summary>
        /// Gets or sets a value indicating whether DORBELIO version update checks are disabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if update checks are disabled; otherwise, <c>false</c>.
        /// </value>
        bool IDorbelioVersionUpdateController.DisableDorbelioUpdateChecks
        {
            get
            {
                return this.DisableDorbelioUpdateChecks;
            }

            set
            {
                this.DisableDorbelioUpdateChecks = value;
            }
        }
    }
}
