/*
 * Passes each message logged through LogManager's global MessageLogged event on to one handler
 * when it clears this relay's filter; the constructor subscribes, and Unsubscribe detaches again.
 */
using System;
using Keysight.CommunicationsFabric.Protocol;

internal class LogEventRelay
{
    private static string hostName;
    private LogLevel filterLevel = LogLevel.Off;

    internal LogEventRelay(EventHandler<LogEventArgs> handler)
    {
        this.LogReceived = handler;
        if (hostName == null)
        {
            hostName = CommunicationUtilities.GetHostName();
        }
        LogManager.MessageLogged += new EventHandler<LogEventArgs>(this.OnMessageLogged);
    }

    private event EventHandler<LogEventArgs> LogReceived;

    /// <summary>
    /// This only ever raises the global LogManager level, so events at this relay's level still get
    /// produced; lowering one relay's filter leaves the global level unchanged.
    /// </summary>
    internal void SetFilterLevel(LogLevel level)
    {
        filterLevel = level;
        if (LogManager.LogLevelValue < level.Value)
        {
            LogManager.LogLevelValue = level.Value;
        }
    }

    internal void Unsubscribe()
    {
        LogManager.MessageLogged -= new EventHandler<LogEventArgs>(this.OnMessageLogged);
    }

    internal void OnMessageLogged(object sender, LogEventArgs e)
    {
        // Events whose level value is higher than the filter's are dropped.
        if (filterLevel.Value >= e.GetLevel().Value)
        {
            this.LogReceived?.Invoke(sender, e);
        }
    }
}
