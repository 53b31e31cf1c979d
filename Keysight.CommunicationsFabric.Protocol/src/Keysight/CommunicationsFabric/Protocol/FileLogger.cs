/*
 * Writes log output to a file: SetFile subscribes LogEvent to LogManager.MessageLogged, or
 * unsubscribes it when given null. Each logged entry is then formatted and appended to the current
 * file, which File.AppendAllText opens and closes for every entry.
 */
using System.IO;

namespace Keysight.CommunicationsFabric.Protocol
{
    internal static class FileLogger
    {
        static string fileName;

        public static void SetFile(string filePath)
        {
            fileName = filePath;
            if (null == fileName)
            {
                LogManager.MessageLogged -= new System.EventHandler<LogEventArgs>(LogEvent);
            }
            else
            {
                // Removing first keeps the handler subscribed only once when SetFile is called
                // repeatedly.
                LogManager.MessageLogged -= new System.EventHandler<LogEventArgs>(LogEvent);
                LogManager.MessageLogged += new System.EventHandler<LogEventArgs>(LogEvent);
            }
        }

        public static void SetLogLevel(LogLevel logLevel)
        {
            LogManager.LogLevelValue = logLevel.Value;
        }

        private static void LogEvent(object sender, LogEventArgs eventArgs)
        {
            File.AppendAllText(fileName, eventArgs.FormatEntry());
        }
    }
}
