/*
 * Two-level logging contract, errors and information, passed into the analyzer and the database
 * accessor.
 */
namespace ConnectionExpert.VisaUsageMonitor
{
    public interface ILogger
    {
		void LogError(string error);

		void LogInformation(string information);
    }
}
