/*
 * Registers two named exception-handling policies, two named exception handlers and a domain
 * exception hook, then wires them together at configuration time. Configure looks up each policy
 * and handler by the exact names that ConfigureServices registered, so a renamed registration must
 * be renamed in both places. The default policy receives only the logging handler, while the
 * domain policy receives the logging handler followed by the crash-report handler. Finally the
 * resolved domain exception hook is asked to hook itself.
 */
using Connectivity.Common;


namespace ConnectionExpert.Server.Components.ExceptionHandling
{
	public sealed class ExceptionHandlingComponent : ConnectionExpert.Server.Framework.ServerComponent
	{
		public override void Configure(IExtensionBuilder builder)
		{
			// Gets the handlers
			var crashReportExceptionHandler = builder.ServiceProvider.GetService<IExceptionHandler>("ReportExceptionHandler");
			var exceptionLoggingHandler = builder.ServiceProvider.GetService<IExceptionHandler>("LoggingExceptionHandler");
			
            // Hooks the policies
			var defaultExceptionPolicy = builder.ServiceProvider.GetService<IExceptionHandlingPolicy>("DefaultExceptionPolicy");
			defaultExceptionPolicy.AddHandler(exceptionLoggingHandler);

			var domainExceptionPolicy = builder.ServiceProvider.GetService<IExceptionHandlingPolicy>("DomainExceptionPolicy");
			// AddHandler returns something that accepts another AddHandler, so the domain policy
			// gets the logging handler first and the crash-report handler second.
			domainExceptionPolicy.AddHandler(exceptionLoggingHandler).AddHandler(crashReportExceptionHandler);
			
            // Hooks the domain exceptions
			var domainErrorHook = builder.ServiceProvider.GetService<IDomainExceptionHook>();
			// The null-conditional call skips hooking, instead of throwing, when no
			// IDomainExceptionHook can be resolved.
			domainErrorHook?.Hook();
		}

		public override void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDomainExceptionHook, DomainExceptionHook>();

			services.TryAddEnumerable<IExceptionHandlingPolicy, ExceptionHandlingPolicy>("DefaultExceptionPolicy");
			services.TryAddEnumerable<IExceptionHandlingPolicy, ExceptionHandlingPolicy>("DomainExceptionPolicy");

			services.TryAddEnumerable<IExceptionHandler, CrashReportExceptionHandler>("ReportExceptionHandler");
			services.TryAddEnumerable<IExceptionHandler, ExceptionLoggingHandler>("LoggingExceptionHandler");
		}
	}
}
