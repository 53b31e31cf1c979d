/*
 * Holds server startup until a named global event exists and is signaled, as a startup action with
 * priority 100. The start action polls for the event by name every 500 ms, then waits on the
 * handle it opened, logs the elapsed time and closes the handle. If the wait does not report
 * WAIT_OBJECT_0, it stops the Windows service named in mDiscoveryServiceName. The shutdown action
 * does nothing.
 */
using Connectivity.Common;
using ConnectionExpert.Native;
using System;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Use IOLib services.
    /// </summary>
    public sealed class IoServiceStartupAction : IStartupAction
    {
        #region - Constants

        private const string IOLibrariesRunningEventName = @"Global\__AgilentIOLibrariesServiceIsRunning";

        #endregion

        private readonly Action<PipelineContext> mAction;
        private readonly Action<PipelineContext> mShutdownAction;
        private readonly ILogger mLogger;
        private readonly string mDiscoveryServiceName = "KeysightInstrumentDiscoveryService";

        public IoServiceStartupAction(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this.mAction = this.WaitForIOLibrariesServiceReady;
            this.mShutdownAction = (context) => { };
            this.mLogger = loggerFactory.CreateLogger<IoServiceStartupAction>();
        }

        public string Name => GetType().Name;

        public int Priority => 100;

        public Action<PipelineContext> ShutdownAction
        {
            get { return mShutdownAction; }
        }

        public Action<PipelineContext> StartAction
        {
            get { return mAction; }
        }

        private void WaitForIOLibrariesServiceReady(PipelineContext context)
        {
            bool bRet = false;
            IntPtr hAliveEvent = new IntPtr(-1);
            int interval = 500;
            int iTimeOut = -1;

            mLogger.LogInformation(string.Format("Waiting for IO Libraries Service running event creation."));
            // OpenEvent is retried until it returns a handle that is neither zero nor -1. The loop
            // has no retry limit and sleeps 500 ms after every attempt, including the successful
            // one.
            while (hAliveEvent == IntPtr.Zero || hAliveEvent == new IntPtr(-1))
            {
                hAliveEvent = GlobalObjectsNative.OpenEvent(GlobalObjectsNative.EVENT_ALL_ACCESS, false, IOLibrariesRunningEventName);
                System.Threading.Thread.Sleep(interval);
            }
            mLogger.LogInformation(string.Format("IO Libraries Service running event was created"));

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Restart();
            // iTimeOut is passed as the wait timeout. Only a WAIT_OBJECT_0 result sets bRet. The
            // stopwatch times just this wait, not the polling above.
            if (GlobalObjectsNative.WaitForSingleObject(hAliveEvent, iTimeOut) == GlobalObjectsNative.WAIT_OBJECT_0)
            {
                bRet = true;
                var elapsed = sw.ElapsedMilliseconds;
                mLogger.LogInformation(string.Format("IO Libraries Service is ready after {0} milliseconds.", elapsed));
            }
            // The handle is closed whether or not the wait succeeded, and before any attempt to
            // stop the service.
            GlobalObjectsNative.CloseHandle(hAliveEvent);

            // Any other wait result stops the discovery service through a
            // WindowsServiceController, which the using block disposes.
            if (!bRet)
            {
                mLogger.LogError("Instrument Discovery service exited due to IO Librariese service is not ready!");
                using (var service = new WindowsServiceController(mDiscoveryServiceName))
                {
                    service?.Stop();
                }
            }
        }
    }
}
