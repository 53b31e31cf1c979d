// Interfaces and enums the wrappers of this namespace implement and take; DorbelioSetupClient and
// SQLitePersistedDataAccess use them.
using System;

namespace Connectivity.CommonOsAbstractions
{
    /// <summary>
    /// A key returned by CreateSubKey or OpenSubkey is itself an IDisposable IIoRegistry, so each
    /// key a caller obtains needs its own Dispose.
    /// </summary>
    internal interface IIoRegistry : IDisposable
    {
        bool IsValid { get; }

        IIoRegistry CreateSubKey(string subKeyName);

        IIoRegistry OpenSubkey(string subKeyName);
    }

    public interface ILogToFile
    {
        void Message(string message);

        void Message(string message, string category);

        void Error(string message, string category);
    }

    internal interface ILogToEventViewer
    {
        /// <summary>
        /// If the caller leaves out eventId, it is 0. The same holds for Warning and Error.
        /// </summary>
        void Information(string message, int eventId = 0);

        void Warning(string message, int eventId = 0);

        void Error(string message, int eventId = 0);
    }

    /// <summary>Same numeric values as System.ServiceProcess.ServiceControllerStatus.</summary>
    internal enum ServiceStatus
    {
        /// <summary>
        /// No member is 0, so default(ServiceStatus) matches none of the named statuses.
        /// </summary>
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    /// <summary>
    /// DisplayName and ServiceName can be set, but Status is read-only. Status changes only through
    /// Start, Stop, Pause, Continue and the service itself.
    /// </summary>
    internal interface IServiceController : IDisposable
    {
        string DisplayName { get; set; }

        string ServiceName { get; set; }

        ServiceStatus Status { get; }

        void Start();

        void Stop();

        void Pause();

        void Continue();

        void WaitForStatus(ServiceStatus status);

        void ExecuteCommand(int command);
    }

    internal enum EventResetAction
    {
        AutoReset,
        ManualReset,
    }

    internal enum EventAccessPriviledge
    {
        ALL_ACCESS,
        MODIFY_STATE,
    }

    /// <summary>
    /// None of the methods takes or returns a handle. The controller therefore holds the event that
    /// CreateEvent or OpenEvent gave it, and ResetEvent, SetEvent and CloseEvent act on that event.
    /// Each method reports success as a bool.
    /// </summary>
    internal interface IEventController
    {
        bool CreateEvent(EventResetAction action, bool bInitialState);

        bool OpenEvent(EventAccessPriviledge accessPriviledge, bool bInheritHandle);

        bool ResetEvent();

        bool SetEvent();

        bool CloseEvent();
    }
}
