/*
 * Carries one immutable log record (process, thread, level, time, source, message, category and
 * optional exception) and renders it as one text entry. FormatEntry uses the thread's name, or its
 * managed thread id when the name is empty. It formats the time as month/day with a 24-hour clock
 * to milliseconds. Source is stored but not included in the entry.
 */
using System;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
internal class LogEventArgs : System.EventArgs {
    private readonly System.Diagnostics.Process process;
    private readonly System.Threading.Thread thread;
    private readonly System.Exception exception;
    private readonly Keysight.CommunicationsFabric.Protocol.LogLevel level;
    private readonly System.DateTime timestamp;
    private readonly string source;
    private readonly string message;
    private readonly string category;
    internal LogEventArgs(System.Diagnostics.Process process, System.Threading.Thread thread, Keysight.CommunicationsFabric.Protocol.LogLevel level, System.DateTime timestamp, string source, string message, string category, System.Exception exception) {
        this.process = process;
        this.thread = thread;
        this.level = level;
        this.timestamp = timestamp;
        this.source = source;
        this.message = message;
        this.category = category;
        this.exception = exception;
    }
    public System.Diagnostics.Process GetProcess() {
        return process;
    }
    public System.Threading.Thread GetThread() {
        return thread;
    }
    public System.Exception GetException() {
        return exception;
    }
    public Keysight.CommunicationsFabric.Protocol.LogLevel GetLevel() {
        return level;
    }
    public System.DateTime GetTimestamp() {
        return timestamp;
    }
    public string GetSource() {
        return source;
    }
    public string GetMessage() {
        return message;
    }
    public string GetCategory() {
        return category;
    }
    public string FormatEntry() {
        string threadName = this.GetThread().Name;
        if (string.IsNullOrEmpty(threadName)) {
            threadName = System.Convert.ToString(this.GetThread().ManagedThreadId, System.Globalization.CultureInfo.InvariantCulture);
        }
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Fields in order: timestamp, process name and id, thread, level name, message, category;
        // the invariant culture keeps the layout independent of the machine's locale.
        builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:MM/dd H:mm:ss.fff} [Process '{1}': {2}] [{3}] {4} - {5} - {6}", new object[]{this.GetTimestamp(), this.GetProcess().ProcessName, this.GetProcess().Id, threadName, this.GetLevel().Name, GetMessage(), this.GetCategory()});
        string exceptionText = null;
        // Only an exception with a stack trace, in practice one that was thrown, is appended; a
        // constructed but unthrown exception is left out.
        if (this.GetException()?.StackTrace != null) {
            exceptionText = this.GetException().GetType().Name + ":" + this.GetException().Message + "\n" + this.GetException().StackTrace;
        }
        if (exceptionText != null) {
            // The exception text follows the category with no separator, and its stack trace
            // starts after a newline.
            builder.Append(exceptionText);
        }
        return builder.ToString();
    }
}
