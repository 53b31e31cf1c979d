/*
 * Creates console loggers whose Enabled flag is copied from the options' LogMessages value when
 * each logger is made, so later changes to that option do not reach existing loggers.
 */
namespace Connectivity.Communication
{
    /// <summary>
    /// Internal use the console output the message
    /// </summary>
    public class InternalLoggerFactory : ILoggerFactory
    {
        private readonly WebSocketServerOptions mOptions;

        public InternalLoggerFactory(WebSocketServerOptions options)
        {
            mOptions = options;
        }

        public ILogger CreateLogger(string name)
        {
            return new InternalConsolLogger() { Enabled = this.mOptions.LogMessages, Name = name };
        }
    }
}
