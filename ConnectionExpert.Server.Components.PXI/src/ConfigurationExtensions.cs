using System;

namespace ConnectionExpert.Server.Components.PXI
{
    using ConnectionExpert.Framework;
	using Connectivity.Common;
	using System.IO;

	/// <summary>
	///     Provides extension methods for <see cref="Connectivity.Common.IConfiguration" />.
	/// </summary>
	public static class ConfigurationExtensions
	{
		/// <summary>
		///   Gets the configure branch for the pxi configuration.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns>
		///   The configured path otherwise provided one.
		/// </returns>
		public static string PxiConfigBranch(this IConfiguration configuration)
		{
			return configuration.GetValue<string>(ConfigurationNames.PxiConfigBranch,
												  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
															   "PXISA"));
		}

		/// <summary>
		/// Gets the configured chassis delete xml data file path.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns>
		/// The configured path otherwise provided one.
		/// </returns>
		public static string ChassisDeletePath(this IConfiguration configuration)
		{
			return configuration.GetValue(ConfigurationNames.ChassisDeletePath, EnvironmentExtensions.GetConfigurationDataFolderPath("PXI"));
		}

		/// <summary>
		/// Gets the configured chassis renumber file path.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns>
		/// The configured path otherwise provided one.
		/// </returns>
		public static string ChassisRenumberPath(this IConfiguration configuration)
		{
			return configuration.GetValue(ConfigurationNames.ChassisRenumberPath, EnvironmentExtensions.GetConfigurationDataFolderPath("PXI"));
		}

		/// <summary>
		/// Gets the configured chassis renumber file.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns>
		/// Chassis renumber file path.
		/// </returns>
		public static string ChassisRenumberFile(this IConfiguration configuration)
		{
			return configuration.GetValue<string>(ConfigurationNames.ChassisRenumberFile, "ChassisNumberInfo.xml");
		}

		/// <summary>
		///   Gets the pxi configuration file.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns>
		///   The configured file, otherwise the provided default..
		/// </returns>
		public static string PxiConfigFile(this IConfiguration configuration)
		{
			return configuration.GetValue(ConfigurationNames.PxiConfigFile, "configuration.ini");
		}
	}
}
