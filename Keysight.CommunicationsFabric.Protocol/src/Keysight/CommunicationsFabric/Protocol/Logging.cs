// Logger, LogManager, LogLevel and DiagnosticsLogger of the fabric. A logger raises
// LogManager.MessageLogged for every entry at or below LogManager.LogLevelValue (FileLogger and LogEventRelay listen).
using System;
using System.Diagnostics;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>A log level; a larger Value is more verbose, and Off logs nothing.</summary>
    internal sealed class LogLevel
    {
        /// <summary>
        /// Values rise with verbosity; LogManager and Logger compare them with
        /// LogManager.LogLevelValue, and an entry passes when its Value is at most that number.
        /// </summary>
        public static readonly LogLevel Off = new LogLevel("Off", 0);
        public static readonly LogLevel Error = new LogLevel("Error", 1);
        public static readonly LogLevel Warn = new LogLevel("Warn", 2);
        public static readonly LogLevel Info = new LogLevel("Info", 3);
        public static readonly LogLevel Debug = new LogLevel("Debug", 4);
        public static readonly LogLevel Trace = new LogLevel("Trace", 5);

        /// <summary>
        /// GetLevel searches in this order, and each named level is listed once, so at most one can
        /// match.
        /// </summary>
        private static readonly LogLevel[] All = { Off, Error, Warn, Info, Debug, Trace };

        private LogLevel(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public int Value { get; }

        /// <summary>The level of that name (any case); unknown names give Off.</summary>
        public static LogLevel GetLevel(string name)
        {
            foreach (LogLevel level in All)
            {
                // The comparison is ordinal and ignores case, so "warn" and "WARN" both give Warn;
                // a null name matches none and falls through to Off.
                if (string.Equals(level.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return level;
                }
            }

            return Off;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal static class LogManager
    {
        /// <summary>
        /// Filled from CommunicationUtilities.GetHostName on the first entry that reaches a
        /// listener, then reused for every later entry.
        /// </summary>
        private static string hostName;

        /// <summary>Entries above this level are dropped; starts at Off.</summary>
        public static int LogLevelValue { get; set; } = LogLevel.Off.Value;

        public static event EventHandler<LogEventArgs> MessageLogged;

        /// <summary>
        /// Each call builds a new Logger; loggers hold only their name, and all of them share the
        /// one threshold in LogLevelValue.
        /// </summary>
        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        internal static void Write(Logger logger, LogLevel level, string message, Exception exception)
        {
            // Copied into a local so that a listener removed by another thread between the check
            // and the call cannot leave a null delegate to invoke.
            EventHandler<LogEventArgs> handler = MessageLogged;
            // With no listener, nothing is built at all. Example: with LogLevelValue 3 (Info),
            // Warn (2) passes and Debug (4) is dropped.
            if (handler == null || level.Value > LogLevelValue)
            {
                return;
            }

            if (hostName == null)
            {
                hostName = CommunicationUtilities.GetHostName();
            }

            // The logger is the event's sender; the entry carries the process, thread, local time
            // and cached host name along with the logger's name.
            handler(logger, new LogEventArgs(Process.GetCurrentProcess(), Thread.CurrentThread, level, DateTime.Now, hostName, logger.Name, message, exception));
        }
    }

    internal class Logger
    {
        public Logger(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsErrorEnabled => IsEnabled(LogLevel.Error);

        public bool IsWarnEnabled => IsEnabled(LogLevel.Warn);

        public bool IsInfoEnabled => IsEnabled(LogLevel.Info);

        public bool IsDebugEnabled => IsEnabled(LogLevel.Debug);

        public bool IsTraceEnabled => IsEnabled(LogLevel.Trace);

        public void Log(LogLevel level, string message)
        {
            LogManager.Write(this, level, message, null);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            LogManager.Write(this, level, message, exception);
        }

        public void Error(string message, Exception exception = null)
        {
            LogManager.Write(this, LogLevel.Error, message, exception);
        }

        public void Warn(string message, Exception exception = null)
        {
            LogManager.Write(this, LogLevel.Warn, message, exception);
        }

        public void Info(string message, Exception exception = null)
        {
            LogManager.Write(this, LogLevel.Info, message, exception);
        }

        public void Debug(string message, Exception exception = null)
        {
            LogManager.Write(this, LogLevel.Debug, message, exception);
        }

        public void Trace(string message, Exception exception = null)
        {
            LogManager.Write(this, LogLevel.Trace, message, exception);
        }

        /// <summary>
        /// Same test as LogManager.Write, so a true answer means the matching call would reach any
        /// attached listeners.
        /// </summary>
        private static bool IsEnabled(LogLevel level)
        {
            return level.Value <= LogManager.LogLevelValue;
        }
    }

    /// <summary>Timing stamps kept in a TimeLog ring, for the pipe, the memory pipe and file transfers.</summary>
    internal class DiagnosticsLogger
    {
        /// <summary>
        /// GetDefault and GetInstance both return this one instance; Create instead makes a
        /// separate "Transfer" logger on each call.
        /// </summary>
        private static readonly DiagnosticsLogger DefaultLogger = new DiagnosticsLogger("Default");

        private readonly TimeLog log;

        private DiagnosticsLogger(string prefix)
        {
            log = TimeLog.GetInstance(256, prefix);
        }

        public static DiagnosticsLogger GetDefault()
        {
            return DefaultLogger;
        }

        public static DiagnosticsLogger GetInstance()
        {
            return DefaultLogger;
        }

        public static DiagnosticsLogger Create()
        {
            return new DiagnosticsLogger("Transfer");
        }

        public void Log(string message)
        {
            // Log(string) and Stamp(string) write the same stamp and differ only in name.
            log.Stamp(message);
        }

        public void Log(string message, object argument)
        {
            log.Stamp(message, argument);
        }

        public void Stamp(string message)
        {
            log.Stamp(message);
        }

        /// <summary>Opens timing section <paramref name="id"/>.</summary>
        public void Stamp(int id, string message)
        {
            // The stamp is tagged "start" with the id, so it pairs with the "end" stamp that
            // Stamp(int) writes for the same id.
            log.Stamp("start", id, message);
        }

        /// <summary>Closes timing section <paramref name="id"/>.</summary>
        public void Stamp(int id)
        {
            log.Stamp("end", id);
        }
    }
}
