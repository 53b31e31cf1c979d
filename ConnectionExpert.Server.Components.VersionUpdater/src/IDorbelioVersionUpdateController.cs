namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System.Net.NetworkInformation;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// The <see cref="IDorbelioVersionUpdateController"/> is an interface providing capabilities related
    /// to update system in light of newer versions.
    /// </summary>
    public interface IDorbelioVersionUpdateController
    {
        /// <summary>
        /// Gets or sets a value indicating whether DORBELIO version update checks are disabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if update checks are disabled; otherwise, <c>false</c>.
        /// </value>
        bool DisableDorbelioUpdateChecks { get; set; }

        /// <summary>
        /// Gets a value indicating whether this DorbelioVersionUpdateController instance should skip DorbelioUpdate.
        /// </summary>
        /// <value>
        /// <c>true</c> if [skip DorbelioUpdate]; otherwise, <c>false</c>.
        /// </value>
        bool SkipDorbelioUpdate { get; set; }

        /// <summary>
        /// Retrieves the value map.
        /// </summary>
        /// <returns>Value map.</returns>
        IMetaDictionary GetVersionUpdateArgMap();

        /// <summary>
        /// Retrieves the version update model.
        /// </summary>
        /// <returns>VersionUpdateModel for the operation.</returns>
        VersionUpdateModel GetVersionUpdateModel();
    }
}
