/*
 * A static logger that writes every message to trace output, and, depending on flags and severity,
 * also to a log file and to the event log, or to the SICL log on platforms other than Windows NT.
 * Initialize must run first: it creates the event log listener, rotates an oversized log file and
 * opens the file. Uninitialize flushes and closes the file. Message and Error both pass through
 * Writer, and errors reach the file and the event log whatever the flags say. The file and event
 * log listeners are kept privately and written to directly; they are never added to
 * Trace.Listeners.
 */
using System;
using System.Collections.Specialized;	// 2.0 StringDictionary
using System.Diagnostics;				// Trace
using System.IO;
using System.Runtime.InteropServices;	// DllImport SiclPutLog

namespace Agilent.GartaLin.Connectivity
{
	public class IoLog
	{
		/// <summary>
		/// The limit is in bytes: 200 * 1000 = 200,000. It is checked only when Initialize opens
		/// the file, so the file can grow past it until the next Initialize.
		/// </summary>
		private static int c_maxLogFileSizeDefault = 200 * 1000;
		private static bool c_logMessagesToEventLogDefault = false;
		private static bool c_logMessagesToFileDefault = true;
		private static bool c_flushAfterWriteToFile = true;

		// backing variables initialized with initial values
		private static int s_maxLogFileSize = c_maxLogFileSizeDefault;
		private static bool s_logMessagesToEventLog = c_logMessagesToEventLogDefault;
		private static bool s_logMessagesToFile = c_logMessagesToFileDefault;
		private static bool s_flushAfterWriteToFile = c_flushAfterWriteToFile;

		// static members
		private static string s_logFileName = string.Empty;
		/// <summary>
		/// Opened by Initialize for writing, with other processes allowed only to read; the text
		/// listener below writes through it.
		/// </summary>
		private static Stream s_logFileStream = null;
		private static TextWriterTraceListener s_textWriterTraceListener = null;
		/// <summary>
		/// Created only on Windows NT platforms. It stays null elsewhere, or when creation fails,
		/// and event log output is then skipped.
		/// </summary>
		private static EventLogTraceListener s_eventLogTraceListener = null;

		private IoLog()
		{
		}

		#region Public Interface

		public static int MaxLogFileSize
		{
			get { return s_maxLogFileSize; }
			set 
			{ 
				// Zero and negative values are ignored, and the previous limit is kept.
				if (value > 0)
					s_maxLogFileSize = value;
			} 
		}

		public static bool FlushAfterWriteToFile
		{
			get { return s_flushAfterWriteToFile; }
			set { s_flushAfterWriteToFile = value; } 
		}

		#endregion Public Interface

		#region Private/Internal Methods

		/// <summary>
		/// Defaults to false, so non-error messages reach the event log only when this is set.
		/// </summary>
		private static bool MessagesToEventLog
		{
			get { return s_logMessagesToEventLog; }
			set { s_logMessagesToEventLog = value; } 
		}

		private static bool MessagesToFile
		{
			get { return s_logMessagesToFile; }
			set { s_logMessagesToFile = value; } 
		}

		private static PlatformID OsPlatform
		{
			get
			{
				return System.Environment.OSVersion.Platform;
			}
		}

		#endregion

		/// <summary>
		/// On Windows NT this is eventvwr.exe in the system directory. Elsewhere it is bin\ilog.exe
		/// under the registry BaseDir, which is a relative path when BaseDir is empty.
		/// </summary>
		static private string EventViewerPath
		{
			get
			{
				string fn = string.Empty;

				if (OsPlatform == PlatformID.Win32NT)
				{
					fn = System.Environment.SystemDirectory + @"\eventvwr.exe";
				}
				else
				{
					using (IoRegistry reg = new IoRegistry())
					{
						fn = reg.GetValue( "BaseDir", "" );
						fn = System.IO.Path.Combine(fn, "bin");
						fn = System.IO.Path.Combine(fn, "ilog.exe");
					}
				}
				return fn;
			}
		}


		public static void Initialize(string logFileName)
		{
			s_logFileName = logFileName;

			// If creating the listener throws, the exception goes through Error. On a first call
			// the file listener is not open yet, so the error reaches only trace output.
			if (OsPlatform == PlatformID.Win32NT)
			{
				try
				{
					if (s_eventLogTraceListener != null)
						s_eventLogTraceListener.Close();
					s_eventLogTraceListener =  new EventLogTraceListener("Agilent Connection Expert");
				}
				catch(Exception x)
				{
					s_eventLogTraceListener = null;
					Error(x.ToString(), "IoLog.Initialize Exception");
				}
			}

			// If a filename is given then open the file and log there
			if (logFileName != null && logFileName != string.Empty)
			{
				// A null or empty name skips the file entirely, and messages then reach only trace
				// output and the event log.
				try
				{
					// Close opened log file before reinitializing
					if (s_logFileStream != null)
					{
						// Closing the earlier stream releases the file so it can be renamed and
						// reopened.
						if (s_textWriterTraceListener != null)
						{
							s_textWriterTraceListener.Flush();
							s_textWriterTraceListener.Close();
							s_textWriterTraceListener = null;
						}
						s_logFileStream.Close();
						s_logFileStream = null;
					}

					// Default to appending to the file
					FileMode logFileMode = FileMode.Append;

					FileInfo logFileInfo = null;
					// A file that does not exist keeps size 0, so it is not rotated, and Append
					// then creates it.
					long logFileSize = 0;
					try
					{
						logFileInfo = new FileInfo(logFileName);
						if (logFileInfo.Exists)
						{
							// Check the file size and recreate if beyond the size threshold
							logFileSize = logFileInfo.Length;
						}
					}
					catch
					{
						//nothing
					}

					// Rotation example: "app.log" is renamed to "app.previous.log", replacing any
					// earlier copy, and "trace" becomes "trace.previous.log". A dot at index 0 is
					// not treated as an extension, so ".log" becomes ".log.previous.log".
					if (logFileInfo == null || logFileSize > MaxLogFileSize)
					{
						// Move old file name to .previous.log
						string newFileName = logFileName;
						string ext = ".log";
						int extInd = logFileName.LastIndexOf(@".");
						if (extInd > 0 && extInd > logFileName.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + 1)
						{
							newFileName = logFileName.Substring(0, extInd);
							ext = logFileName.Substring(extInd);
						}
						newFileName = string.Format("{0}.previous{1}", newFileName, ext);

						// If the delete or the move throws, the error is logged and the mode
						// becomes Create. The existing file is then truncated and written from its
						// start instead of appended to.
						try
						{
							System.IO.File.Delete(newFileName);
							logFileInfo.MoveTo(newFileName);
						}
						catch(Exception x)
						{
							Error(x.ToString(), "IoLog.Initialize");
							// Open the log file or create it if missing
							logFileMode = FileMode.Create;
						}
					}
			
					// Open log file that can only be opened by this instance
					s_logFileStream = File.Open(
						logFileName, 
						logFileMode, 
						FileAccess.Write, 
						FileShare.Read);
				}
				catch (System.Exception e)
				{
					// Any failure leaves no file open, and logging continues to the other outputs.
					s_logFileStream = null;
					Error(e.ToString(), "Log File Initialization Error");
				}

				// The listener is not registered with Trace, so Trace.Indent and Trace.Flush do
				// not reach it; Writer and Uninitialize handle it directly.
				if (s_logFileStream != null)
				{
					// Use TextWriterTraceListener directly because:
					// 1. It allows indentation to be on or off and
					// 2. FileLogTraceListener buffers lines before writing to file
					s_textWriterTraceListener = new TextWriterTraceListener(s_logFileStream);
				}
			}

			// Logged on every call, whether or not a file was opened.
			string m = "Logging started";
			string c = @"Agilent Connection Expert";
			Message(m,c);
		}

		public static void Uninitialize()
		{
			// Logged first, while the file listener is still open, so the stop line reaches the
			// file.
			string m = "Logging stopped";
			string c = @"Agilent Connection Expert";
			Message(m,c);

			// stop logging
			Trace.Flush();
			// Flushing before Close writes out any buffered text. An exception during close is
			// logged, and the listener is dropped in either case.
			try
			{
				// Close the log file
				if (s_textWriterTraceListener != null)
				{
					s_textWriterTraceListener.Flush();
					s_textWriterTraceListener.Close();
					s_textWriterTraceListener = null;
				}
			}
			catch(Exception x)
			{
				s_textWriterTraceListener = null;
				Error(x.ToString(), "IoLog.Uninitialize Exception");
			}

			// On Windows NT, later messages reach only trace output until Initialize runs again.
			if (s_eventLogTraceListener != null)
				s_eventLogTraceListener.Close();
			s_eventLogTraceListener =  null;
		}

		public static void Message(string message, string category)
		{
			Writer( message, category, false );
		}

		/// <summary>
		/// Errors bypass the MessagesToFile and MessagesToEventLog flags and carry the ERROR level.
		/// </summary>
		public static void Error(string message, string category)
		{
			Writer(message, category, true );
		}

		public static void Indent()
		{
			// Changes trace output only; Writer sets the file listener's indent itself.
			Trace.Indent();
		}

		public static void Unindent()
		{
			Trace.Unindent();
		}

		public static Boolean TestEventViewer()
		{
			return System.IO.File.Exists(EventViewerPath);
		}

		public static System.Diagnostics.Process StartEventViewer()
		{
			// Returns null when the launch throws, after logging the exception as an error.
			System.Diagnostics.Process process = null;

			try
			{
				process = System.Diagnostics.Process.Start(EventViewerPath);
			}
			catch (System.Exception e)
			{
				Error(e.ToString(), "IoLog.StartEventViewer failed");
			}
			return process;
		}

		#region SICL DLL Interface

		/// <summary>
		/// Takes an ANSI string with the cdecl convention. Writer calls it only on platforms other
		/// than Windows NT, and the DLL is loaded on the first call.
		/// </summary>
		[DllImport(@"sicl32.dll", 
			 EntryPoint = "sicl_put_log",
			 CallingConvention = CallingConvention.Cdecl, 
			 ExactSpelling = true, 
			 CharSet = CharSet.Ansi)]
		static extern void SiclPutLog(string msg);

		#endregion
		#region Private helpers

		private static void Writer(string message, string category, bool error)
		{
			// Allow trace output to easily show the category
			// by using the one line message and category, if they aren't too
			// long to be displayed by Trace.WriteLine

			int outputLen = category.Length + message.Length;
			// Example: a 30-character category with a 60-character message (total 90) goes on one
			// line as "category: message". At 40 and 70 characters (total 110), the category is
			// written alone and the message goes on an indented line below it.
			Boolean oneLine = (outputLen < 100) ? true : false;

			// Passing "ERROR" as the Trace.WriteLine category prefixes the line with "ERROR: ",
			// while plain messages get no prefix.
			string level = error ? "ERROR" : "";

			if (oneLine)
			{
				if (level == string.Empty)
				{
					Trace.WriteLine(string.Format("{0}: {1}", category, message));
				}
				else
				{
					// only errors should specify trace error level
					Trace.WriteLine(string.Format("{0}: {1}", category, message), level);
				}
			}
			else
			{
				if (level == string.Empty)
				{
					Trace.WriteLine(category);
				}
				else
				{
					// only errors should specify trace error level
					Trace.WriteLine(category, level);
				}
				Trace.Indent();
				Trace.WriteLine(message);
				Trace.Unindent();
			}

			// MessagesToFile are controlled in interactive operation via the preferences and by in code 
			// during important processes, like Discover.  Some Messages get logged regardless of the 
			// current preference.
			if (error || MessagesToFile)
			{

				// The stamp is year, month and day, then a dot, then 24-hour time. File lines read
				// stamp, category, colon, message, using the same one-line or header-plus-indent
				// choice as the trace output.
				DateTime dtNow = DateTime.Now;
				// Create a date/time stamp for the log file
				// format: yyyymmdd.hh:mm:ss
				string nowStamp = dtNow.ToString("yyyyMMdd.HH:mm:ss");

				if (s_textWriterTraceListener != null)
				{
					// Exceptions from writing or flushing are swallowed, so a failing file never
					// stops the caller.
					try
					{
						if (oneLine)
						{
							if (level == string.Empty)
							{
								// WriteLine class and message
								s_textWriterTraceListener
									.WriteLine(
									string.Format("{1} {0}: {2}", category, nowStamp, message));
							}
							else
							{
								// Write error class and message with level
								// only errors should specify trace error level
								s_textWriterTraceListener
									.WriteLine(
									string.Format("{1} {0}: {2}", category, nowStamp, message), 
									level);
							}
						}
						else
						{
							if (level == string.Empty)
							{
								// WriteLine class header only
								s_textWriterTraceListener
									.WriteLine(
									string.Format("{1} {0}", category, nowStamp));
							} 
							else
							{
								// Write error class header with level
								// only errors should specify trace error level
								s_textWriterTraceListener
									.WriteLine(
									string.Format("{1} {0}", category, nowStamp), 
									level);
							}
							// Indent the error message by one
							s_textWriterTraceListener.IndentLevel = 1;
							s_textWriterTraceListener.WriteLine(message);
							// The indent is reset to 0 rather than to a saved value, so every
							// header starts at the left margin.
							s_textWriterTraceListener.IndentLevel = 0;
						}

						// Flush buffering in files, because files don't flush 
						// on new Writes or on GC
						// Flushing less frequently would be useful to log without 
						// causing disk head thrashing, but no facility is available 
						// in .NET 1.1 to do so
						if ( FlushAfterWriteToFile )
							s_textWriterTraceListener.Flush();
					}
					catch
					{
					}
				}
			}

			// Passed as the listener category, so entries begin with "ERROR: " or "Message: ",
			// followed by the category, a colon, a newline and the message.
			string entryType = error ? "ERROR" : "Message";

			// The event log should be a high level look at the message queue's history and shouldn't
			// normally experienced high rates of messaging (see iDrivers...); hence,
			// a higher degree of verbosity is allowed in terms of content.  Because of the high volume
			// of messages possible, the log file is used as the primary logged output and the command
			// logger should normally be used in this context for lower volume accessible command tracing...

			// always log the message to the event log if its an error
			// If not, send to event log if indicated
			if (error || MessagesToEventLog)
			{
				// Source: eventLog.source
				// Category: category
				// Message: message
				string writeEntry = string.Format("{1}:\n{0}", message, category);

				// always log the message to the event log if its an error
				if (OsPlatform == PlatformID.Win32NT)
				{
					// Skipped when the listener is null, as happens when Initialize was not called
					// or could not create it; write failures are ignored.
					if (s_eventLogTraceListener != null)
					{
						try
						{
							s_eventLogTraceListener.WriteLine(writeEntry, entryType);
						}
						catch
						{
						}
					}
				}
				else
				{
					// Just put the log output to the SICL LAN log buffer.  The log output can be
					// s - shown via agt488 LAN config on Win9X, agt488 TCP Logging on WinNT, and
					// by iprocsvr log control Win9X 
					SiclPutLog(string.Format("{1}: {0}", writeEntry, entryType));
				}
			}
		}

		#endregion
	}
}
