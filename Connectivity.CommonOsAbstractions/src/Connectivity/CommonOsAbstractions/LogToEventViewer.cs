/*
 * Writes time-stamped messages to a dedicated Windows event log and maintains the event sources
 * registered under it. CreateInstance registers the source, deleting any existing registration
 * first, then binds an EventLog to it that overwrites old entries when full. Message and its three
 * shorthand methods put a local timestamp in front of each entry and swallow write errors.
 * UpdateUnmanagedEventLogSources removes the names on a legacy list and recreates every name on
 * the unmanaged list. It logs through this instance, so it needs an instance built by
 * CreateInstance.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Connectivity.CommonOsAbstractions
{
    // This class wraps an event log.
    internal class LogToEventViewer : ILogToEventViewer
    {
        // Global object used to ensure that the creation/deletion of Keysight or Agilent event logs is done in a controlled manner
        // in order to avoid conflicts due to the delete pending state of the event log after deletion.
        private static object _eventSourceLockObject = new object();
        /// <summary>
        /// This flag is only read after its initializer, so EventLogName always picks the first of
        /// its two names.
        /// </summary>
        private static bool _usingKeysightEventLogName = true;

        private EventLog _eventLog = null;

        /// <summary>
        /// Private so that instances come only from CreateInstance, which attaches the event log.
        /// </summary>
        private LogToEventViewer()
        {
        }

        /// <summary>Creates an instance of the LogToEventViewer class.</summary>
        /// <param name="eventSourceName">the name of the event to be recorded</param>
        public static LogToEventViewer CreateInstance(string eventSourceName)
        {
            // The source is registered before Source and Log are set, so the EventLog is bound to
            // a source that exists under EventLogName. Nothing here catches a registration
            // failure, so it throws out of CreateInstance.
            LogToEventViewer instance = new LogToEventViewer();

            if (instance != null)
            {
                instance._eventLog = new EventLog();

                instance.CreateEventSource(eventSourceName);

                instance._eventLog.Source = eventSourceName;
                instance._eventLog.Log = EventLogName;
                // When the log is full, its oldest entries are overwritten.
                instance._eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
            }

            return instance;
        }

        #region ILogToEventViewer implementation
        /// <summary>
        /// Each entry starts with local time to the millisecond and the UTC offset, then a newline
        /// and the message. Any failure, whether formatting or writing, is swallowed, so this
        /// method does not throw once the event log exists.
        /// </summary>
        public void Message(string message, EventLogEntryType entryType, int eventId = 0)
        {
            if (this._eventLog != null)
            {
                try
                {
                    DateTime timeStamp = DateTime.Now;
                    string timeStampString = timeStamp.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
                    string logMessage = string.Format("{0}:\n{1}", timeStampString, message);

                    this._eventLog.WriteEntry(logMessage, entryType, eventId);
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
        #endregion

        public static bool UsingKeysightEventLogName
        {
            get { return _usingKeysightEventLogName; }
        }

        /// <summary>
        /// Indicates what is the name of the Keysight IO Libraries event log, that is either KeysightIOLibraries or AgilentIOLibraries depending on system version.
        /// </summary>
        public static string EventLogName
        {
            get
            {
                if (UsingKeysightEventLogName)
                {
                    return @"KeysightIOLibraries";
                }
                else
                {
                    return @"AgilentIOLibraries";
                }
            }
        }

        /// <summary>
        /// Creates and event source with a globally synchronized object.
        /// </summary>
        /// <param name="eventSourceName">The name of the event's source that should be created.</param>
        public void CreateEventSource(string eventSourceName)
        {
            // Sync the deletion and creation of event sources.
            lock (_eventSourceLockObject)
            {
                // Deleting an existing registration first, which may point at another log, keeps
                // CreateEventSource below from failing on a name that already exists. The second
                // pass handles a source still reported after one delete.
                int maxAttempts = 2;

                for (int i = 0; i < maxAttempts; i++)
                {
                    if (!EventLog.SourceExists(eventSourceName))
                    {
                        break;
                    }
                    EventLog.DeleteEventSource(eventSourceName);
                }

                EventLog.CreateEventSource(eventSourceName, EventLogName);
            }
        }

        /// <summary>
        /// Legacy names are removed first. Then every unmanaged name is deleted if present and
        /// created again under EventLogName, so each ends up registered to the current log. Each
        /// name has its own try block, so one failure is logged as an error and the other names are
        /// still processed.
        /// </summary>
        public void UpdateUnmanagedEventLogSources(Object thisPointer)
        {
            List<string> unmanagedSourceNames = UnmanagedSourceNames();
            List<string> obsoleteSources = LegacySourceNames();

            // Clean out the obsolete event log sources.
            foreach (string obsoleteSource in obsoleteSources)
            {
                try
                {
                    // Skip over the unmanaged source names, since they are not legacy.
                    if (!unmanagedSourceNames.Contains(obsoleteSource))
                    {
                        // Attempt to delete just in case.
                        int maxAttempts = 2;
                        // Every pass that still finds the source deletes it and logs a notice, so
                        // a source seen on both passes is reported twice.
                        for (int i = 0; i < maxAttempts; i++)
                        {
                            if (EventLog.SourceExists(obsoleteSource))
                            {
                                EventLog.DeleteEventSource(obsoleteSource);
                                Information(string.Format("Deleting unmanaged legacy event source: {0}", obsoleteSource), (int)EventId.IOLibrariesService);
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    Error(string.Format("Exception thrown when attepting to delete legacy event source {0}.\n{1}", obsoleteSource, Ex.ToString()), (int)EventId.IOLibrariesService);
                }
            }

            // Create the expected unmanaged sources.
            foreach (string unmanagedSourceName in unmanagedSourceNames)
            {
                try
                {
                    // Records whether the name was already registered. This decides between the
                    // duplicate notice and the creation notice.
                    bool eventWasRecreated = false;

                    // Delete the duplicate, since the event ids have changed.
                    int maxAttempts = 2;
                    // Deletes up to twice, so the CreateEventSource call below does not meet an
                    // existing name. The duplicate notice is written once, when the first pass
                    // finds the source.
                    for (int i = 0; i < maxAttempts; i++)
                    {
                        if (EventLog.SourceExists(unmanagedSourceName))
                        {
                            eventWasRecreated = true;
                            EventLog.DeleteEventSource(unmanagedSourceName);
                            if (i == 0) // Only log this once.
                            {
                                Information(string.Format("Deleting duplicate unmanaged event source: {0}", unmanagedSourceName), (int)EventId.IOLibrariesService);
                            }
                        }
                    }
                    // Reset the event log source.
                    EventLog.CreateEventSource(unmanagedSourceName, EventLogName);

                    // A first-time registration is logged here; a recreated source is logged only
                    // through the duplicate notice above.
                    if (!eventWasRecreated)
                    {
                        Information(string.Format("Creating unmanaged event source: {0}", unmanagedSourceName), (int)EventId.IOLibrariesService);
                    }

                }
                catch (Exception Ex)
                {
                    Error(string.Format("Exception thrown when attepting to create {0}.\n{1}", unmanagedSourceName, Ex.ToString()), (int)EventId.IOLibrariesService);
                }
            }
        }

        public struct EventSource
        {
            public const string KtIOLService = "KtIOLService";
            public const string KtDiscoveryService = "KtDiscoveryService";
            public const string KtNkoServer = "KtNkoServer";
            public const string KtLogToFile = "KtLogToFile";
            public const string KtPxiService = "KtPxiService";
            public const string KtModInst = "KtModInst";
            public const string KtPxiDeviceInfo = "KtPxiDeviceInfo";
            public const string IOServiceHelper = "IOServiceHelper";
        }

        /// <summary>
        /// Event ids passed along with messages; the source-maintenance routine logs everything
        /// under IOLibrariesService.
        /// </summary>
        public struct EventId
        {
            public const int IOLibrariesService = 100;
            public const int NkoServer = 101;
            public const int CustomCommand = 102;
            public const int LanServer = 103;
            public const int CreateGlobalNamedObject = 104;
            public const int AgPciMem = 105;
            public const int StartProcesses = 106;
            public const int RemoteIOServer = 107;
            public const int Keysight488 = 108;
            public const int PowerEvent = 109;
            public const int PxiResourceManager = 110;
            public const int ImportLegacyRegistry = 120;
            public const int IOServiceHelper = 125;
        }

        /// <summary>
        /// Names kept registered under EventLogName. A new list is built on each call, so callers
        /// may change it freely.
        /// </summary>
        private static List<string> UnmanagedSourceNames()
        {
            return new List<string>()
            {
                // Unmanaged event log sources.
                "Kt_NkoClient",
                "IOReady",
                "KtModInst",
                "KtPxi",
                "KtPxiPlugIn",
                "Kt488",
                "Kt82350",
                "Kt82357",
                "KtGpib32",
                "KtLan",
                "IOControl",
                "IOMonitor",
                "Iproc82357",
                "LanServer",
                "Ni488",
                "Sicl",
                "Siclrpc",
                "SQLite",
                "USBTMC",
                "USB488Plug",
                "Visa",
                "Debug",    // This one doesn't really matter.
                "GpibVxi",
                "Kt232",
                "PersistedDataClient",
                "SiclPutLog",
                "MultiThreadingEnabled",
                "DorbelioSetupApi",
                "USBPxi",   // Same event id as IProc389, but no name changes required.
                "IProc389"    // Same event id as USBPxi, but no name changes required.
            };
        }

        /// <summary>
        /// Names removed by UpdateUnmanagedEventLogSources, unless they also appear on the
        /// unmanaged list.
        /// </summary>
        private static List<string> LegacySourceNames()
        {
            return new List<string>()
            {
                // Pre Keysight event log sources.
                "AgIOLService",
                "AgPxiService",
                "DiscoveryService",
                "NKOServer",
                "Agilent NKO Client",
                "AgModInst",
                "AgPxi",
                "AgPxiPlugIn",
                "Agt488",
                "Agt82350",
                "Agt82357",
                "AgtGpib32",
                "AgtLan",
                "Ag232",
                "DiscoveryServiceClient",
                "Agt8491",
                "Cfutil32",
                "Pxi",
                "VisaSicl"
            };
        }
    }
}
