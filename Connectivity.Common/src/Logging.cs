/*
 * Logging: a logger factory hands out loggers that pass each line to every provider added to it
 * (also to providers added after the logger was made). Messages take {0}-style formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Connectivity.Common
{
    /// <summary>
    /// The levels are ordered by rising severity, from Trace (lowest) to Critical (highest).
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }

    public interface ILogger
    {
        void Log(LogLevel logLevel, string message);
    }

    public interface ILoggerProvider : IDisposable
    {
        ILogger CreateLogger(string name);
    }

    public interface ILoggerFactory
    {
        ILogger CreateLogger(string name);

        void AddProvider(ILoggerProvider provider);
    }

    public class LoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// The nested Logger locks this list directly, so every read and write of it goes through a
        /// lock on the list itself.
        /// </summary>
        private readonly List<ILoggerProvider> mProviders = new List<ILoggerProvider>();

        public ILogger CreateLogger(string name)
        {
            // The logger keeps only the factory and the name, and it looks up the providers on
            // every line, so a provider added later still gets its output.
            return new Logger(this, name);
        }

        public void AddProvider(ILoggerProvider provider)
        {
            lock (mProviders)
            {
                // A null provider throws ArgumentNullException and is not added.
                mProviders.Add(provider ?? throw new ArgumentNullException(nameof(provider)));
            }
        }

        private sealed class Logger : ILogger
        {
            private readonly LoggerFactory mFactory;
            private readonly string mName;

            public Logger(LoggerFactory factory, string name)
            {
                mFactory = factory;
                mName = name;
            }

            public void Log(LogLevel logLevel, string message)
            {
                ILoggerProvider[] providers;
                lock (mFactory.mProviders)
                {
                    // The providers are copied under the lock and written to outside it, so a slow
                    // provider doesn't hold the lock and an add during logging can't disturb the
                    // loop.
                    providers = mFactory.mProviders.ToArray();
                }

                foreach (var provider in providers)
                {
                    // Every line asks each provider for a new logger of this name. An exception
                    // from one provider leaves the line unwritten by the providers after it.
                    provider.CreateLogger(mName).Log(logLevel, message);
                }
            }
        }
    }

    /// <summary>Writes log lines to the attached debugger's output.</summary>
    public class DebugLogger : ILogger
    {
        private readonly string mName;

        public DebugLogger(string name)
        {
            mName = name;
        }

        public void Log(LogLevel logLevel, string message)
        {
            // Example: a Warning with text "ready" from the logger "Main" prints "Warning: Main:
            // ready".
            System.Diagnostics.Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}: {2}", logLevel, mName, message));
        }
    }

    internal sealed class DebugLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string name)
        {
            return new DebugLogger(name);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Passes log lines to the log4net logger of the same name.</summary>
    public class Log4NetAdapter : ILogger
    {
        private readonly log4net.ILog mLog;

        public Log4NetAdapter(string name)
        {
            // The log4net logger is looked up under the caller's name in the repository of the
            // assembly that holds this class.
            mLog = log4net.LogManager.GetLogger(typeof(Log4NetAdapter).Assembly, name);
        }

        public void Log(LogLevel logLevel, string message)
        {
            switch (logLevel)
            {
                // log4net gets no separate trace call here, so Trace and Debug both go to Debug.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    mLog.Debug(message);
                    break;
                case LogLevel.Information:
                    mLog.Info(message);
                    break;
                case LogLevel.Warning:
                    mLog.Warn(message);
                    break;
                case LogLevel.Error:
                    mLog.Error(message);
                    break;
                // Critical goes to Fatal, and so does any value outside the enum.
                default:
                    mLog.Fatal(message);
                    break;
            }
        }
    }

    public static class LoggerFactoryExtensions
    {
        public static ILogger CreateLogger<T>(this ILoggerFactory factory)
        {
            // The logger is named by the type's full name, so CreateLogger<StartupActionRunner>()
            // gives "Connectivity.Common.StartupActionRunner".
            return factory.CreateLogger(typeof(T));
        }

        public static ILogger CreateLogger(this ILoggerFactory factory, Type type)
        {
            return factory.CreateLogger(type.FullName);
        }

        public static ILoggerFactory AddDebug(this ILoggerFactory factory)
        {
            // The factory is returned so calls can be chained.
            factory.AddProvider(new DebugLoggerProvider());
            return factory;
        }
    }

    public static class LoggerExtensions
    {
        public static void LogDebug(this ILogger logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, message, args);
        }

        public static void LogInformation(this ILogger logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Information, message, args);
        }

        public static void LogWarning(this ILogger logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Warning, message, args);
        }

        public static void LogError(this ILogger logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Error, message, args);
        }

        public static void LogCritical(this ILogger logger, string message, params object[] args)
        {
            Write(logger, LogLevel.Critical, message, args);
        }

        /// <summary>Logs the message with the process's working set and managed heap size.</summary>
        public static void LogMemoryUsage(this ILogger logger, string message, params object[] args)
        {
            // The caller's message is formatted first and then passed on with null arguments, so
            // braces in it or in its argument values are not formatted a second time. Both sizes
            // use integer division: a working set of 52,428,800 bytes shows as 51200 KB.
            // GetTotalMemory(false) reads the heap size without forcing a collection.
            Write(logger, LogLevel.Debug, string.Format(CultureInfo.InvariantCulture, "{0} (working set {1} KB, managed heap {2} KB)",
                Format(message, args), Environment.WorkingSet / 1024, GC.GetTotalMemory(false) / 1024), null);
        }

        private static void Write(ILogger logger, LogLevel level, string message, object[] args)
        {
            logger.Log(level, Format(message, args));
        }

        // A message without arguments is logged as it is (it may hold braces).
        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, message, args);
            }
            catch (FormatException)
            {
                // If the format doesn't fit its arguments, the raw message is kept and the
                // arguments are appended, so "Got {x}" with 5 gives "Got {x} 5". The
                // FormatException never reaches the caller.
                return message + " " + string.Join(" ", args);
            }
        }
    }
}
