/*
 * P/Invoke declarations of the kernel32 functions for named global objects (events, mutexes), device
 * files and INI files, and the small wrappers the server uses over them: WindowsEventController (one
 * named event), WindowsServiceController (one service) and IniFileProcessor (one INI file).
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace ConnectionExpert.Native
{
    /// <summary>
    /// The ANSI entry points (OpenEventA, OpenMutexA, CreateFileA, GetPrivateProfileStringA) are
    /// bound explicitly, so every string argument is marshalled as ANSI.
    /// </summary>
    public static class GlobalObjectsNative
    {
        private const string Dll = "kernel32";

        /// <summary>
        /// These are the results of WaitForSingleObject: WAIT_OBJECT_0 means the object was
        /// signalled, WAIT_TIMEOUT means the wait ran out, and WAIT_FAILED means the call itself
        /// failed.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0x00000000;
        public const uint WAIT_TIMEOUT = 0x00000102;
        public const uint WAIT_FAILED = 0xFFFFFFFF;
        /// <summary>
        /// These are access masks for OpenEvent. EVENT_MODIFY_STATE alone is enough for SetEvent
        /// and ResetEvent.
        /// </summary>
        public const uint EVENT_ALL_ACCESS = 0x1F0003;
        public const uint EVENT_MODIFY_STATE = 0x0002;

        /// <summary>
        /// OpenEvent only opens an existing named event. It returns IntPtr.Zero when the event does
        /// not exist or access is refused.
        /// </summary>
        [DllImport(Dll, EntryPoint = "OpenEventA", CharSet = CharSet.Ansi)] public static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);
        [DllImport(Dll)] public static extern bool SetEvent(IntPtr hEvent);
        [DllImport(Dll)] public static extern bool ResetEvent(IntPtr hEvent);
        [DllImport(Dll, EntryPoint = "OpenMutexA", CharSet = CharSet.Ansi)] public static extern IntPtr OpenMutex(uint dwDesiredAccess, bool bInheritHandle, string lpName);
        [DllImport(Dll)] public static extern bool ReleaseMutex(IntPtr hMutex);
        /// <summary>
        /// A dwMilliseconds of 0 polls the object without waiting, and -1 waits without limit.
        /// </summary>
        [DllImport(Dll)] public static extern uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport(Dll)] public static extern bool CloseHandle(IntPtr hObject);
        [DllImport(Dll, EntryPoint = "CreateFileA", CharSet = CharSet.Ansi)] public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, int hTemplateFile);
        [DllImport(Dll)] public static extern uint GetLastError();
        /// <summary>
        /// The value is copied into retVal, cut to fit size including its terminating null. When
        /// the key is missing, defaultValue is copied instead.
        /// </summary>
        [DllImport(Dll, EntryPoint = "GetPrivateProfileStringA", CharSet = CharSet.Ansi)] public static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);
    }

    public enum EventAccessPriviledge
    {
        AllPriviledge,
        ModifyState,
    }

    /// <summary>Opens an existing named event and sets or resets it; the handle is closed on Dispose.</summary>
    public sealed class WindowsEventController : IDisposable
    {
        private readonly string _eventName;
        private IntPtr _handle = IntPtr.Zero;

        public WindowsEventController(string eventName)
        {
            _eventName = eventName;
        }

        public bool OpenEvent(EventAccessPriviledge accessPriviledge, bool bInheritHandle)
        {
            // Any value other than AllPriviledge maps to modify-state access.
            uint access = accessPriviledge == EventAccessPriviledge.AllPriviledge ? GlobalObjectsNative.EVENT_ALL_ACCESS : GlobalObjectsNative.EVENT_MODIFY_STATE;
            IntPtr handle = GlobalObjectsNative.OpenEvent(access, bInheritHandle, _eventName);
            // When the open fails, any handle already held is kept, so a failed reopen does not
            // lose a working event.
            if (handle == IntPtr.Zero)
                return false;
            // The earlier handle is closed only after the new one has opened, so reopening does
            // not leak it.
            Close();
            _handle = handle;
            return true;
        }

        /// <summary>
        /// Without an open handle this returns false and does not call into kernel32; the same
        /// holds for ResetEvent.
        /// </summary>
        public bool SetEvent() => _handle != IntPtr.Zero && GlobalObjectsNative.SetEvent(_handle);

        public bool ResetEvent() => _handle != IntPtr.Zero && GlobalObjectsNative.ResetEvent(_handle);

        public void Dispose() => Close();

        private void Close()
        {
            if (_handle != IntPtr.Zero)
                GlobalObjectsNative.CloseHandle(_handle);
            // Resetting to IntPtr.Zero lets Dispose run more than once, or after a reopen, without
            // closing the same handle twice.
            _handle = IntPtr.Zero;
        }
    }

    /// <summary>Controls one Windows service by name.</summary>
    public sealed class WindowsServiceController : IDisposable
    {
        private readonly ServiceController _serviceController;

        public WindowsServiceController(string serviceName)
        {
            _serviceController = new ServiceController(serviceName);
        }

        /// <summary>Stops the service unless it is already stopped.</summary>
        public void Stop()
        {
            // This only sends the stop request; it does not wait for the service to reach Stopped.
            if (_serviceController.Status != ServiceControllerStatus.Stopped)
                _serviceController.Stop();
        }

        public void Dispose() => _serviceController.Dispose();
    }

    /// <summary>Reads values of one INI file.</summary>
    public class IniFileProcessor
    {
        private readonly string _path;

        public IniFileProcessor(string iniPath)
        {
            _path = iniPath;
        }

        /// <summary>The value of Key in Section (at most 255 characters), or an empty string.</summary>
        public string IniReadValue(string section, string key)
        {
            // The size of 255 counts the terminating null, so a longer value comes back cut to 254
            // characters.
            var value = new StringBuilder(255);
            // With an empty default, a missing file, section or key returns "", the same as an
            // empty value. The returned count is not checked.
            GlobalObjectsNative.GetPrivateProfileString(section, key, "", value, 255, _path);
            return value.ToString();
        }
    }
}
