namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System;

    /// <summary>
    /// A DownloadRecord contains the version data to be downloaded.
    /// </summary>
    public class DownloadRecord
    {
        /// <summary>
        /// Gets or sets the name of the record.
        /// </summary>
        /// <value>
        /// The name of the record.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version of the record.
        /// </summary>
        /// <value>
        /// The version of the record.
        /// </value>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the framework version of the record.
        /// </summary>
        /// <value>
        /// The framework version of the record.
        /// </value>
        public string FrameworkVersion { get; set; }

        /// <summary>
        /// Gets or sets the download URL of the record.
        /// </summary>
        /// <value>
        /// The download URL of the record.
        /// </value>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the readme URL of the record.
        /// </summary>
        /// <value>
        /// The readme URL of the record.
        /// </value>
        public string ReadmeUrl { get; set; }
    }
}
