/*
 * Connects log4net to the application: one method loads its XML configuration from the
 * configuration data folder, and the other adds a provider of log4net-backed loggers to the logger
 * factory.
 */
using ConnectionExpert.Framework;
using Connectivity.Common;
using System.IO;
using log4net.Config;

namespace ConnectionExpert.Server
{
	public static class Log4NetExtensions
	{
		private const string DefaultLogConfigFileName = "logging.xml";

		public static void ConfigureLog4Net(this IAppBuilder builder)
		{
			XmlConfigurator.Configure(new FileInfo(EnvironmentExtensions.GetConfigurationDataFolderPath(DefaultLogConfigFileName)));
		}

		public static void AddLog4Net(this ILoggerFactory loggerFactory)
		{
			loggerFactory.AddProvider(new Log4NetLoggerProvider());
		}
	}
}
