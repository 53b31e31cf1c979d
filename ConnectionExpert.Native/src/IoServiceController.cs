/*
 * Sends custom control codes to the IO Libraries service and reports whether the service confirmed
 * them. CreateInstance opens the service controller, the service's "command completed" and "command
 * successful" events and its command mutex; it returns null when any of them is missing (the service
 * is not installed or not running). ExecuteCustomCommand holds the mutex, clears the completed event,
 * sends the code and waits for the service to signal completion, then checks the successful event.
 */
using System;
using System.ServiceProcess;

namespace ConnectionExpert.Native
{
    public sealed class IoServiceController : IDisposable
    {
        public const string ServiceName = "IOLibrariesService";
        public const string CommandSuccessfulEventName = @"Global\__AgilentIOServiceCommandSuccessful";
        public const string CommandCompletedEventName = @"Global\__AgilentIOServiceCommandCompleted";
        public const string CommandMutexName = @"Global\__AgilentIOServiceCommandMutex";

        private const uint SynchronizeAndModify = 0x00100002; // SYNCHRONIZE | EVENT_MODIFY_STATE
        private const uint SynchronizeAndMutexModify = 0x00100001; // SYNCHRONIZE | MUTEX_MODIFY_STATE
        private const int CommandTimeoutMs = 10000;

        /// <summary>Service control codes understood by the IO Libraries service (128..255 are user codes).</summary>
        public enum Command
        {
            StopRemoteIoMessages = 130,
            StartRemoteIoMessages = 131,
            PxiHowReenumerate = 137,
            Start = 140,
            Stop = 141,
            LegacyServicesIsEnabled = 142,
        }

        private ServiceController _serviceController;
        private IntPtr _commandCompletedEvent = IntPtr.Zero;
        private IntPtr _commandSuccessfulEvent = IntPtr.Zero;
        private IntPtr _commandMutex = IntPtr.Zero;
        private bool _disposed;

        private IoServiceController()
        {
        }

        ~IoServiceController()
        {
            Dispose(false);
        }

        /// <summary>Creates a controller, sends one command and disposes it. False when the service is absent or did not confirm.</summary>
        public static bool CustomCommand(Command command)
        {
            using (IoServiceController sc = CreateInstance())
            {
                return sc != null && sc.ExecuteCustomCommand(command);
            }
        }

        /// <summary>A controller connected to the service's events and mutex, or null when one of them cannot be opened.</summary>
        public static IoServiceController CreateInstance()
        {
            var sc = new IoServiceController();
            sc._serviceController = new ServiceController(ServiceName);
            sc._commandCompletedEvent = GlobalObjectsNative.OpenEvent(SynchronizeAndModify, false, CommandCompletedEventName);
            sc._commandSuccessfulEvent = GlobalObjectsNative.OpenEvent(SynchronizeAndModify, false, CommandSuccessfulEventName);
            sc._commandMutex = GlobalObjectsNative.OpenMutex(SynchronizeAndMutexModify, false, CommandMutexName);
            if (sc._commandCompletedEvent == IntPtr.Zero || sc._commandSuccessfulEvent == IntPtr.Zero || sc._commandMutex == IntPtr.Zero)
            {
                sc.Dispose();
                return null;
            }
            return sc;
        }

        /// <summary>True when the running service completed the command within 10 s and reported success.</summary>
        public bool ExecuteCustomCommand(Command command)
        {
            bool result = false;
            if (_serviceController.Status != ServiceControllerStatus.Running)
                return false;
            if (GlobalObjectsNative.WaitForSingleObject(_commandMutex, CommandTimeoutMs) != GlobalObjectsNative.WAIT_OBJECT_0)
                return false;
            try
            {
                GlobalObjectsNative.ResetEvent(_commandCompletedEvent);
                _serviceController.ExecuteCommand((int)command);
                result = GlobalObjectsNative.WaitForSingleObject(_commandCompletedEvent, CommandTimeoutMs) == GlobalObjectsNative.WAIT_OBJECT_0
                    && GlobalObjectsNative.WaitForSingleObject(_commandSuccessfulEvent, 0) == GlobalObjectsNative.WAIT_OBJECT_0;
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                GlobalObjectsNative.ReleaseMutex(_commandMutex);
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            foreach (IntPtr handle in new[] { _commandCompletedEvent, _commandSuccessfulEvent, _commandMutex })
            {
                if (handle != IntPtr.Zero)
                    GlobalObjectsNative.CloseHandle(handle);
            }
            if (disposing)
                _serviceController?.Dispose();
            _disposed = true;
        }
    }
}
