/*
 * Writes timestamped entries to a log file that is rotated to a ".previous" copy once it passes a
 * size limit, echoes every entry to System.Diagnostics.Trace, and sends errors (and, if enabled,
 * messages) to the Windows event log. CreateInstance is the only way to build one: it applies the
 * settings, attaches an event-log trace listener, opens the file and logs a start line. Every
 * Message or Error call runs Writer under the instance lock, and Writer rechecks the file size
 * before each file write, so rotation happens during normal logging. The event-viewer helper and
 * its one-time notice flag are static and shared by all instances, while the stream, listeners and
 * settings belong to one instance. Dispose logs a stop line, then flushes and closes the file
 * listener.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// Instances must be disposed for the "Logging stopped" line to be written and the file
    /// listener to be flushed and closed.
    /// </summary>
    internal class LogToFile : ILogToFile, IDisposable
    {
        /// <summary>
        /// Set after the first Dispose so Uninitialize runs only once, whether reached from Dispose
        /// or the finalizer.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Size limit in bytes; a file longer than this is rotated the next time it is checked.
        /// </summary>
        private static int s_maxLogFileSizeDefault = 200000;
        private int _maxLogFileSize = s_maxLogFileSizeDefault;

        private static bool s_logMessagesToEventLogDefault = false;
        private bool _logMessagesToEventLog = s_logMessagesToEventLogDefault;

        private static bool s_logMessagesToFileDefault = true;
        private bool _logMessagesToFile = s_logMessagesToFileDefault;

        /// <summary>
        /// Default for flushing the file listener after every entry, so each entry is in the file
        /// before the call returns.
        /// </summary>
        private static bool s_flushAfterWriteToFile = true;
        private bool _flushAfterWriteToFile = s_flushAfterWriteToFile;

        private String _logFileName = String.Empty;
        private String _loggingTag = String.Empty;

        /// <summary>
        /// The open log file; null means no file output, either because no file name was given or
        /// because opening failed. It is written only through _textWriterTraceListener, which wraps
        /// it.
        /// </summary>
        private Stream _logFileStream = null;
        private TextWriterTraceListener _textWriterTraceListener = null;
        private EventLogTraceListener _eventLogTraceListener = null;
        /// <summary>
        /// Serializes all writes, rotation and shutdown of one instance. Monitor locks are
        /// reentrant, so Message called inside CreateInstance's lock does not block.
        /// </summary>
        private readonly object _eventLogLock = new object();

        /// <summary>
        /// Static, so the initialization notice is written to the event log once per process, not
        /// once per instance.
        /// </summary>
        private static bool _LogToFileEventLogInitialized = false;
        private static LogToEventViewer _logToEventViewer = null;

        /// <summary>
        /// Private so instances come only from CreateInstance, which performs the setup steps in
        /// order.
        /// </summary>
        private LogToFile()
        {
        }

        ~LogToFile()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Uninitialize();
            }
            _disposed = true;
        }

        /// <summary>
        /// Uses the 200000-byte default limit and flush-after-write.
        /// </summary>
        public static LogToFile CreateInstance(string logFileName, string loggingTag)
        {
            return CreateInstance(logFileName, loggingTag, s_maxLogFileSizeDefault, s_flushAfterWriteToFile);
        }

        /// <summary>
        /// Always returns the instance, even when setup failed; in that case file logging stays off
        /// and the failure goes to WriteToEventLog.
        /// </summary>
        public static LogToFile CreateInstance(string logFileName, string loggingTag, int maxLogFileSize, bool flushAfterWriteTofile)
        {
            LogToFile instance = new LogToFile();

            // shouldn't happen
            if (instance != null)
            {
                // only allow one thread to create event log source?
                //   there is a timing issue that the EventLog creation raises a generic exception indicating
                //   that there was a problem, after a successfull initialization.  Upon creation (Win8.1)
                //   experienced a silent error exception from Microsoft event log signifying a configuration issue
                //   several calls to the log function ensued, hanging my application up completely for nearly 2 minutes
                //   Blocking other threads attempting to create event log source.
                lock (instance._eventLogLock)
                {
                    try
                    {
                        // Settings are applied before CheckAndOpenLogfile so the size limit
                        // already governs the first open and any rotation it performs.
                        instance.FlushAfterWriteToFile = flushAfterWriteTofile;
                        instance.MaxLogFileSize = maxLogFileSize;
                        instance._loggingTag = loggingTag;
                        instance._logFileName = logFileName;

                        if (LogToFile.OsVersion == PlatformID.Win32NT)
                        {
                            try
                            {
                                // The event-viewer helper is static and built only once; later
                                // instances reuse it.
                                if (_logToEventViewer == null)
                                {
                                    _logToEventViewer = LogToEventViewer.CreateInstance("KtLogToFile");
                                }

                                // Only one object can write to one EventLog when Windows Event Viewer is used in Trace Listener.
                                // Otherwise, NULL reference exception may happen.
                                // https://msdn.microsoft.com/en-us/library/system.diagnostics.eventlogtracelistener(v=vs.110).aspx#Async
                                // EventLogTraceListener class is not thread safe. 
                                // If you do not synchronize access to an EventLogTraceListener, 
                                // you may find that multiple threads are writing to your EventLogTraceListener concurrently. 
                                // If so, be sure to lock and sync access to your object, reference the code in the See Also section.
                                // https://msdn.microsoft.com/en-us/library/system.diagnostics.eventlogtracelistener(v=vs.110).aspx#Sync
                                instance._eventLogTraceListener = new EventLogTraceListener("KtLogToFile");
                            }
                            catch (Exception exc)
                            {
                                // This error is logged while the file is not yet open and no
                                // event-log listener exists, so Writer sends it only to the Trace
                                // listeners.
                                instance._eventLogTraceListener = null;
                                instance.Error(
                                    exc.ToString(),
                                    MethodInfo.GetCurrentMethod().Name);
                            }
                        }
                        // With an empty file name this opens nothing, and later entries go only to
                        // Trace and the event log.
                        instance.CheckAndOpenLogfile();

                        // Written after the file is opened so the start line is the first new
                        // entry in the file.
                        string msg = "Logging started";
                        string category = instance._loggingTag;
                        instance.Message(msg, category);
                    }
                    catch (Exception exc)
                    {
                        string msg = string.Format(
                            "IoLog.CreateInstance({0},{1},{2},{3}) exception.\n{4}",
                            logFileName,
                            loggingTag,
                            maxLogFileSize,
                            flushAfterWriteTofile.ToString(),
                            exc.ToString());
                        // Goes straight to the shared event-viewer helper, so this report does not
                        // depend on the instance's file or listener state.
                        instance.WriteToEventLog(msg, EventLogEntryType.Error);
                    }
                }
            }
            return instance;
        }

        public Int32 MaxLogFileSize
        {
            get
            {
                return _maxLogFileSize;
            }

            set
            {
                // Zero or negative values are ignored and the previous limit stays in effect.
                if (value > 0)
                {
                    _maxLogFileSize = value;
                }
            }
        }

        public Boolean FlushAfterWriteToFile
        {
            get
            {
                return _flushAfterWriteToFile;
            }

            set
            {
                _flushAfterWriteToFile = value;
            }
        }

        public Boolean MessagesToEventLog
        {
            get
            {
                return _logMessagesToEventLog;
            }
            set
            {
                _logMessagesToEventLog = value;
            }
        }

        /// <summary>
        /// Private, so message (non-error) file output stays on unless changed inside this class;
        /// errors go to the file regardless.
        /// </summary>
        private Boolean MessagesToFile
        {
            get
            {
                return _logMessagesToFile;
            }
            set
            {
                _logMessagesToFile = value;
            }
        }

        /// <summary>
        /// Chooses the event-log path in Writer: Win32NT uses the trace listener, any other
        /// platform uses WriteToEventLog.
        /// </summary>
        private static PlatformID OsVersion
        {
            get
            {
                return Environment.OSVersion.Platform;
            }
        }

        /// <summary>
        /// Runs before every file write. It opens the file when no stream exists, or rotates it
        /// when the length on disk exceeds the limit; with the default limit a 200001-byte file is
        /// rotated, while a 200000-byte file keeps being appended to.
        /// </summary>
        private void CheckAndOpenLogfile()
        {
            if (!String.IsNullOrEmpty(_logFileName))
            {
                try
                {
                    FileInfo info = new FileInfo(_logFileName);

                    Int64 length = (info.Exists) ? info.Length : 0;

                    if ((_logFileStream == null) || (length > _maxLogFileSize))
                    {
                        OpenLogFile(info, length);
                    }
                }
                catch (Exception exc)
                {
                    // Only file output is turned off; Trace output and the event-log listener keep
                    // working.
                    _logFileStream = null;
                    // don't Uninitialize, just the logging file
                    this.Error(
                        exc.ToString(), LogUtilities.MethodName(this, 1));
                }
            }
        }

        /// <summary>
        /// Closes any current stream, rotates the file if it is over the limit, then reopens it and
        /// wraps it in a new text listener.
        /// </summary>
        private void OpenLogFile(FileInfo info, Int64 logFileLength)
        {
            // flush then close the log file
            if (_logFileStream != null)
            {
                // Flushed and closed first so this process no longer holds the file while it is
                // moved.
                if (_textWriterTraceListener != null)
                {
                    _textWriterTraceListener.Flush();
                }
                _logFileStream.Flush();
                if (_textWriterTraceListener != null)
                {
                    _textWriterTraceListener.Close();
                    _textWriterTraceListener = null;
                }
                _logFileStream.Close();
                _logFileStream = null;
            }

            FileMode logMode = FileMode.Append;

            // Rotation: the current file becomes the ".previous" copy and a fresh file is started
            // under the original name.
            if ((info == null) || (logFileLength > _maxLogFileSize))
            {
                // remove the extension, add ".previous", then replace the extension
                string previousLogFile = _logFileName;
                string extension = ".log";
                // A dot at index 0 is not taken as an extension: "setup.log" becomes
                // "setup.previous.log", "setup" becomes "setup.previous.log", and ".log" becomes
                // ".log.previous.log".
                int index = _logFileName.LastIndexOf(".");
                if (index > 0)
                {
                    previousLogFile = _logFileName.Substring(0, index);
                    extension = _logFileName.Substring(index);
                }
                previousLogFile = string.Format("{0}.previous{1}", previousLogFile, extension);

                try
                {
                    // Any older copy is deleted first because MoveTo fails when the target exists,
                    // so only one previous file is kept.
                    File.Delete(previousLogFile);
                    info.MoveTo(previousLogFile);
                }
                catch (Exception exc)
                {
                    Error(
                        exc.ToString(), LogUtilities.MethodName(this, 1));
                    // If the move failed, the file is emptied and reopened, so new entries start
                    // it again from the beginning instead of growing it further.
                    logMode = FileMode.Create;
                }
            }

            // FileShare.Read lets other programs read the log while it is held open for writing.
            _logFileStream = File.Open(_logFileName, logMode, FileAccess.Write, FileShare.Read);
            // Runs on every open, so the file newly created after rotation gets the same access
            // rule.
            SetLogfilePermissions();
            if (_logFileStream != null)
            {
                _textWriterTraceListener = new TextWriterTraceListener(_logFileStream);
            }
        }

        #region ILog implementation

        /// <summary>
        /// The lock keeps one instance's Trace, file and event-log writes, including any rotation,
        /// from interleaving across threads.
        /// </summary>
        public void Message(string message, string category)
        {
            lock (_eventLogLock)
            {
                Writer(message, category, false);
            }
        }

        // only for convenience
        public void Message(string message)
        {
            Message(message, String.Empty);
        }


        /// <summary>
        /// Errors always reach the file, if it is open, and the event log, whatever MessagesToFile
        /// and MessagesToEventLog are set to.
        /// </summary>
        public void Error(string message, string category)
        {
            lock (_eventLogLock)
            {
                Writer(message, category, true);
            }
        }

        /// <summary>
        /// Trace indentation is process-wide, so this also affects Trace output from other code.
        /// </summary>
        public void Indent()
        {
            lock (_eventLogLock)
            {
                Trace.Indent();
            }
        }

        public void Unindent()
        {
            lock (_eventLogLock)
            {
                Trace.Unindent();
            }
        }
        #endregion

        /// <summary>
        /// Sends one entry to up to three outputs: always to Trace, to the file for errors or when
        /// MessagesToFile is set, and to the event log for errors or when MessagesToEventLog is
        /// set.
        /// </summary>
        private void Writer(string message, string category, bool error)
        {
            int categoryLength = category.Length;
            int msgLength = message.Length;

            // start of one-line log entry code
            // "CATEGORY: message" but with blank category
            bool oneLine = true;
            // end of one-line log entry code

            string errorString = (error) ? "ERROR" : "";

            // oneLine is always true, so each entry is a single "category: message" line; category
            // "Setup" and message "done" give "Setup: done", and an error passes "ERROR" as
            // Trace's category, which the listeners put before the text.
            if (oneLine)
            {
                if (errorString == String.Empty)
                {
                    Trace.WriteLine(String.Format("{0}: {1}", category, message));
                }
                else
                {
                    Trace.WriteLine(String.Format("{0}: {1}", category, message), errorString);
                }
            }
            else
            {
                if (errorString == String.Empty)
                {
                    Trace.WriteLine(category);
                }
                else
                {
                    Trace.WriteLine(category, errorString);
                }
                Trace.Indent();
                Trace.WriteLine(message);
                Trace.Unindent();
            }
            
            // File output needs an open stream; when the file could not be opened, entries still
            // reach Trace and the event log.
            if (_logFileStream != null)
            {
                if (error || MessagesToFile)
                {
                    // Checked before writing, so an over-limit file is rotated first and this
                    // entry becomes the first line of the new file.
                    CheckAndOpenLogfile();

                    // DateTime.Now.ToString() = 11/10/2016 9:32:16 AM
                    // ToString("yyyyMMdd.HH:mm:ss.fff") = 20161110.09:32:16.929
                    DateTime now = DateTime.Now;
                    // The timestamp sorts correctly as text and has millisecond precision; a file
                    // line reads "<timestamp> Setup: done", and errors also pass "ERROR" as the
                    // listener category.
                    String nowString = now.ToString("yyyyMMdd.HH:mm:ss.fff");//.fffffff - to 100ns

                    if (_textWriterTraceListener != null)
                    {
                        // Write failures are swallowed so logging never throws into the caller.
                        try
                        {
                            // one-line log entry code
                            if (oneLine)
                            {
                                if (errorString == String.Empty) 
                                {
                                    _textWriterTraceListener.WriteLine(String.Format("{1} {0}: {2}", category, nowString, message));
                                }
                                else
                                {
                                    _textWriterTraceListener.WriteLine(String.Format("{1} {0}: {2}", category, nowString, message), errorString);
                                }
                                // end of one-line log entry code
                            }
                            else
                            {
                                if (errorString == String.Empty)
                                {
                                    _textWriterTraceListener.WriteLine(String.Format("{1} {0}", category, nowString));
                                    _textWriterTraceListener.IndentLevel = 1;
                                    _textWriterTraceListener.WriteLine(message);
                                    _textWriterTraceListener.IndentLevel = 0;
                                }
                                else
                                {
                                    _textWriterTraceListener.WriteLine(String.Format("{1} {0}", category, nowString), errorString);
                                    _textWriterTraceListener.IndentLevel = 1;
                                    _textWriterTraceListener.WriteLine(message);
                                    _textWriterTraceListener.IndentLevel = 0;
                                }
                            }
                            // Flushing after each entry keeps the file current for readers that
                            // share it.
                            if (_flushAfterWriteToFile)
                            {
                                _textWriterTraceListener.Flush();
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            if (error || MessagesToEventLog)
            {
                string type = (error) ? "ERROR" : "Message";
                // The event-log text puts the category on the first line and the message below it.
                string msg = string.Format("{1}:\n{0}", message, category);

                if (OsVersion == PlatformID.Win32NT)
                {
                    if (_eventLogTraceListener != null)
                    {
                        try
                        {
                            // The type string ("ERROR" or "Message") is given to the listener as
                            // its category.
                            _eventLogTraceListener.WriteLine(msg, type);
                        }
                        catch (Exception) { }
                    }
                }
                else
                {
                    // On other platforms the type is folded into the text, and every entry, errors
                    // included, is written as Information.
                    WriteToEventLog(string.Format("{1}: {0}", msg, type), EventLogEntryType.Information);
                }
            }
        }

        /// <summary>
        /// Gives authenticated users Modify rights on the log file so accounts other than the one
        /// that created it can write to it; a failure is only logged.
        /// </summary>
        private void SetLogfilePermissions()
        {
            try
            {
                AddFileSecurity(_logFileName,
                    System.Security.Principal.WellKnownSidType.AuthenticatedUserSid,
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.AccessControlType.Allow);
            }
            catch (Exception exc)
            {
                Error(
                    exc.ToString(), LogUtilities.MethodName(this, 1));
            }
        }

        /// <summary>
        /// Reads the file's current ACL, adds one allow rule for the well-known account and writes
        /// the ACL back, keeping the existing rules. The well-known SIDs used here need no domain
        /// SID, so null is passed.
        /// </summary>
        private static void AddFileSecurity(string fileName, System.Security.Principal.WellKnownSidType account,
        System.Security.AccessControl.FileSystemRights rights,
        System.Security.AccessControl.AccessControlType controlType)
        {
            System.Security.AccessControl.FileSecurity fSecurity = System.IO.File.GetAccessControl(fileName);
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(account, null);
            fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, rights, controlType));
            System.IO.File.SetAccessControl(fileName, fSecurity);
        }

        /// <summary>
        /// "Logging stopped" is written before the listener closes so it still lands in the file,
        /// and the lock keeps other threads' entries from racing the close.
        /// </summary>
        private void Uninitialize()
        {
            string msg = "Logging stopped";
            string category = _loggingTag;

            lock (_eventLogLock)
            {
                Message(msg, category);

                Trace.Flush();

                try
                {
                    if (_textWriterTraceListener != null)
                    {
                        _textWriterTraceListener.Flush();
                        // Closing the listener also closes the writer it built over the log file
                        // stream.
                        _textWriterTraceListener.Close();
                        _textWriterTraceListener = null;
                    }
                }
                catch (Exception exc)
                {
                    _textWriterTraceListener = null;
                    Error(
                        exc.ToString(), LogUtilities.MethodName(this, 1));
                }
                // Closing and dropping the listener stops further event-log output from this instance.
                if (_eventLogTraceListener != null)
                {
                    _eventLogTraceListener.Close();
                }
                _eventLogTraceListener = null;
            }
        }

        /// <summary>
        /// Writes through the shared static helper and drops the text if the helper was never
        /// created. The first call in the process also writes a one-time initialization notice.
        /// </summary>
        private void WriteToEventLog(string message, EventLogEntryType eventType)
        {
            if (_logToEventViewer != null)
            {
                if (!_LogToFileEventLogInitialized)
                {
                    _logToEventViewer.Message("LogToFileEventLog is initialized.", EventLogEntryType.Information, 0);
                    _LogToFileEventLogInitialized = true;
                }

                _logToEventViewer.Message(message, eventType, 0);
            }
        }
    }
}
