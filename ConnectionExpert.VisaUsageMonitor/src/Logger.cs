/*
 * Forwards error and information messages to a log4net logger named MyLogger; where they end up
 * depends on log4net's configuration for that name.
 */
using log4net;
using log4net.Config;

namespace ConnectionExpert.VisaUsageMonitor
{
    public class Logger : ILogger
    {

		private ILog mLogger;
		
		public Logger()
		{
			mLogger = LogManager.GetLogger("MyLogger");
		}

		public void LogError(string error)
		{
			mLogger.Error(error);
		}

		public void LogInformation(string information)
		{
			mLogger.Info(information);
		}

	}
}
