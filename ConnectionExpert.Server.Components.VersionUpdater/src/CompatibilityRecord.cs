namespace ConnectionExpert.Server.Components.VersionUpdater
{
    /// <summary>
    /// CompatibilityRecord contains data concerning version compatibility.
    /// </summary>
    public class CompatibilityRecord
    {
        /// <summary>
        /// Gets or sets the OS version of the records.
        /// </summary>
        /// <value>
        /// OS version of the records.
        /// </value>
        public string Os { get; set; }

        /// <summary>
        /// Gets or sets the bit version of the records.
        /// </summary>
        /// <value>
        /// Bit version of the records.
        /// </value>
        public string Bits { get; set; }

        /// <summary>
        /// Gets or sets the suggested new version, or best version, of the records.
        /// </summary>
        /// <value>
        /// Suggested new version, or best version, of the records.
        /// </value>
        public string BestVersion { get; set; }

        /// <summary>
        /// Gets or sets the currently installed version of the records.
        /// </summary>
        /// <value>
        /// Currently installed version of the records.
        /// </value>
        public string InstalledVersion { get; set; }
    }
}
