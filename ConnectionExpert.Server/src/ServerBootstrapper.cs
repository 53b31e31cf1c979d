/*
 * Supplies the server's versions of the bootstrapper's startup steps. These create the service
 * collection and provider, load optional JSON settings, and connect log4net and debug logging.
 * They also install a global service locator and build the extension provider. That provider loads
 * components from the server assembly and from two configured folders, and each folder is checked
 * by a composite security policy.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Reflection;

namespace ConnectionExpert.Server
{
	public class ServerBootstrapper : Bootstrapper
	{
		private ILogger mLogger;

		/// <summary>
		/// The logger is resolved from Builder.ServiceProvider the first time it is read, and the
		/// same instance is returned afterwards.
		/// </summary>
		public ILogger Logger
		{
			get
			{
				if (mLogger == null)
				{
					var loggerFactory = Builder.ServiceProvider.GetService<ILoggerFactory>();
					mLogger = loggerFactory.CreateLogger<ServerBootstrapper>();
				}

				return mLogger;
			}
		}

		protected override void ConfigureLogging()
		{
			base.ConfigureLogging();
			Builder.ConfigureLog4Net();
			// The debug and log4net providers are added only after log4net has read its XML
			// configuration.
			Builder.ServiceProvider.GetService<ILoggerFactory>().AddDebug().AddLog4Net();

			Logger.LogInformation("***************   Start booting server.  ***************");
			Logger.LogInformation("");
			Logger.LogInformation("");
			Logger.LogInformation("");
			Logger.LogInformation("");
			Logger.LogInformation("Version: {0}", this.GetType().Assembly.GetName().Version);
			Logger.LogInformation("Configuration has been loaded.");
			Logger.LogInformation("Logging has been initialized with default configuration.");
		}

		protected override void ConfigureServices(IServiceCollection services)
		{
			var serviceLocator = new DefaultServiceLocator(Builder.ServiceProvider);
			// The locator wraps Builder.ServiceProvider and is installed before the base
			// registrations run.
			ServiceLocator.SetLocatorProvider(() => serviceLocator);
			base.ConfigureServices(services);
		}

		protected override void ConfigureExceptionHandling()
		{
			Logger.LogInformation("Configuring exception handling.");
		}

		protected override IConfiguration CreateConfiguration()
		{
			// The settings are read from the configuration data folder, and the second argument
			// marks ServerConfigurations.json as optional.
			var builder = new ConfigurationBuilder()
				.SetBasePath(EnvironmentExtensions.GetConfigurationDataFolderPath(string.Empty))
				.AddJsonFile("ServerConfigurations.json", true);

			return builder.Build();
		}

		protected override IServiceProvider CreateServiceProvider()
		{
			return Services.BuildServiceProvider();
		}

		protected override IServiceCollection CreateServiceContainer()
		{
			return new ServiceCollection();
		}

		protected override IExtensionProvider CreateExtensionProvider()
		{
			Logger.LogInformation("Start loading components. ");

			var configuration = Builder.ServiceProvider.GetService<IConfiguration>();

			// Register security policy
			var customSecurityPolicyType = configuration.GetCustomSecurityPolicyType();
			// Two policies are registered under keys: a strong-name policy, and the type named in
			// configuration under CustomPolicyKey. CustomPolicyKey is the same key that
			// CompositeSecurityPolicy falls back to when no policy name is supplied.
			Services.TryAddEnumerableTransient<ExtensionSecurityPolicy, StrongNameSecurityPolicy>("7a01cdb2a9131f73");
			Services.TryAddEnumerableTransient(typeof(ExtensionSecurityPolicy), customSecurityPolicyType, "CustomPolicyKey");

			// Components come from three sources in this order: the server assembly itself, the
			// internal extension folder and the custom extension folder. Only the two folder
			// sources receive a security policy, a logger and the service provider.
			var extensionProvider = new CompositeExtensionProvider(
				new AssemblyExtensionProvider(GetType().Assembly),
				new DirectoryExtensionProvider(configuration.InternalExtensionRelatedFolder(),
				new CompositeSecurityPolicy())
				{
					Logger = Logger, ServiceProvider = Builder.ServiceProvider
				},
				new DirectoryExtensionProvider(configuration.CustomExtensionRelatedFolder(),
				new CompositeSecurityPolicy())
				{
					Logger = Logger,
					ServiceProvider = Builder.ServiceProvider
				});


			extensionProvider.Providers.ForEach(x =>
			{
				Logger.LogDebug("Load extension from source {0}", x);
			});

			return extensionProvider;
		}
	}
}
