namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System.Collections.Generic;

    /// <summary>
    /// A ModelVersionUpdate contains the results of the query for a possible upgraded version.
    /// </summary>
    public class ModelDorbelioVersionUpdate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelDorbelioVersionUpdate"/> class.
        /// </summary>
        public ModelDorbelioVersionUpdate()
        {
            this.DownloadRecords = new Dictionary<string, DownloadRecord>();
            this.Compatibilities = new List<CompatibilityRecord>();
        }

        /// <summary>
        /// Gets the download records.
        /// </summary>
        /// <value>
        /// The download records.
        /// </value>
        public Dictionary<string, DownloadRecord> DownloadRecords { get; private set; }

        /// <summary>
        /// Gets the compatibilities.
        /// </summary>
        /// <value>
        /// The compatibilities.
        /// </value>
        public List<CompatibilityRecord> Compatibilities { get; private set; }
    }
}
