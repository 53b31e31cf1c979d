/*
 * Entry point that logs its start, processes every usage record from 2000-01-01 up to the current
 * local time in one Run call, logs the end and exits.
 */
using System;

namespace ConnectionExpert.VisaUsageMonitor
{
    class Program
    {
        static void Main(string[] args)
        {
			Logger logger = new Logger();
			logger.LogInformation("ConnectionExpert.VisaUsageMonitor.exe is started.");

			ConnectivityUsageAnalyzer analyzer = new ConnectivityUsageAnalyzer(logger);

			// The early fixed start means the range covers every record stored before the moment
			// the program runs.
			DateTime startTime = new DateTime(2000, 1, 1);
			DateTime endTime = DateTime.Now;
			analyzer.Run(startTime, endTime);

			logger.LogInformation("ConnectionExpert.VisaUsageMonitor.exe ends.");
		}
    }
}
