/*
 * Writes time-stamped messages from the PXI tools and the PXI server component (ConnectionExpert.Server.Components.PXI, KtPxiDeviceInfo, KtPxiEnumServer, Dorbelio.GartaLin.Connectivity.PxiServices) to the IO
 * libraries' event log under one event source. The same class, with source maintenance besides, is internal to
 * Connectivity.CommonOsAbstractions. Write errors are swallowed. Under Mono the entries go where
 * MONO_EVENTLOG_TYPE says (local:<dir> keeps them as files).
 */
using System;
using System.Diagnostics;

namespace ConnectionExpert.Server.Framework
{
    public class LogToEventViewer
    {
        private const string EventLogName = "KeysightIOLibraries";

        private EventLog _eventLog = null;

        private LogToEventViewer()
        {
        }

        public static LogToEventViewer CreateInstance(string eventSourceName)
        {
            LogToEventViewer instance = new LogToEventViewer();
            try
            {
                if (!EventLog.SourceExists(eventSourceName))
                {
                    EventLog.CreateEventSource(eventSourceName, EventLogName);
                }
                instance._eventLog = new EventLog(EventLogName) { Source = eventSourceName };
            }
            catch
            {
            }
            return instance;
        }

        public void Message(string message, EventLogEntryType entryType, int eventId = 0)
        {
            if (this._eventLog != null)
            {
                try
                {
                    string timeStampString = DateTime.Now.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
                    this._eventLog.WriteEntry(string.Format("{0}:\n{1}", timeStampString, message), entryType, eventId);
                }
                catch
                {
                }
            }
        }

        public void Information(string message, int eventId = 0)
        {
            Message(message, EventLogEntryType.Information, eventId);
        }

        public void Warning(string message, int eventId = 0)
        {
            Message(message, EventLogEntryType.Warning, eventId);
        }

        public void Error(string message, int eventId = 0)
        {
            Message(message, EventLogEntryType.Error, eventId);
        }
    }
}
