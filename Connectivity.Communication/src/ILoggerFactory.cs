/*
 * Contract that makes a logger for a given name.
 */
namespace Connectivity.Communication
{
    public interface ILoggerFactory
    {
        ILogger CreateLogger(string name);
    }
}
