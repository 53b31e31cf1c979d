namespace ConnectionExpert.Server.Components.PXI
{
	/// <summary>
	///     Provides a collection of known configurations names.
	/// </summary>
	public class ConfigurationNames
	{
		/// <summary>
		///		Get or sets the configuration to configuration branch.
		/// </summary>
		public const string PxiConfigBranch = "ApplicationUtilities.PxisaConfigBranch";

		/// <summary>
		///		Get or sets the configuration to chassis delete data path.
		/// </summary>
		public const string ChassisDeletePath = "ApplicationUtilities.ChassisDeleteInfoPath";

		/// <summary>
		///		Get or sets the configuration to chassis renumber data path.
		/// </summary>
		public const string ChassisRenumberPath = "ApplicationUtilities.ChassisRenumberInfoPath";

		/// <summary>
		///		Get or sets the configuration to chassis renumber data file.
		/// </summary>
		public const string ChassisRenumberFile = "ApplicationUtilities.ChassisRenumberInfoFile";

		/// <summary>
		///		Get or sets the configuration to pxi configuration file name.
		/// </summary>
		public const string PxiConfigFile = "ApplicationUtilities.PxisaConfigFile";
	}
}
