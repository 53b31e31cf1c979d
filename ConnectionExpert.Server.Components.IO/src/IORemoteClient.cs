/*
 * Runs instrument I/O in a separate helper process and forwards every call to it through a .NET
 * Remoting IPC proxy. Initialize starts the helper with a port name unique to this instance,
 * obtains the proxy, polls Ready until the helper answers and then sends the VISA-selection flag;
 * every later call goes through RemoteLibraryObject. Each forwarding method starts from a failure
 * default and replaces it with the helper's answer. If the remote call throws, it logs the
 * exception (unless an explicit Dispose is under way) and returns the default instead of
 * rethrowing. Dispose, or the finalizer, signals the helper to exit through a named event and
 * kills it if it lingers.
 */
using ConnectionExpert.Native;
using ConnectionExpert.Framework;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IO
{
    /// <summary>
    /// Implements the remote-client, VISA, Sicl and conflict-manager interfaces purely by
    /// delegation. One instance owns at most one helper process at a time, held in _server, and the
    /// proxy to that helper, held in _IORemoteClient.
    /// </summary>
    public class IORemoteClient : ConnectionExpert.Server.Framework.IO.IIORemoteClient, IDisposable,
        ConnectionExpert.Server.Framework.IO.IVisaIo, ConnectionExpert.Server.Framework.IO.ISiclIo,
        ConnectionExpert.Server.Framework.IO.IVisaConflictManagerIo
    {
        #region Declarations
        /// <summary>
        /// Count of live instances across all clients. It is changed only through Interlocked, so
        /// concurrent construction and disposal keep it exact, and it is read only for debug
        /// messages.
        /// </summary>
        private static int Counter = 0;
        /// <summary>
        /// Suffix sequence that keeps port names unique within this process. It is read and
        /// advanced only under msRemoteServerNumberLock and wraps back to 0 after 100, so suffixes
        /// run from 0 to 100.
        /// </summary>
        static int msRemoteServerNumber = 0;
        static readonly object msRemoteServerNumberLock = new object();

        /// <summary>
        /// Error code kept from the last SiclOpen attempt: 128 after an exception, 0 after a call
        /// that returned normally. SiclIgeterrno reports it once, when the helper itself reports no
        /// error.
        /// </summary>
        private int _siclOpenExceptionError = 0;
        /// <summary>
        /// Helper process object, null whenever no helper is running; StopRemoteServer relies on
        /// that, so repeated stops do nothing.
        /// </summary>
        private Process _server = null;
        /// <summary>
        /// IPC port of the current helper and also the base name of its shutdown event, so it must
        /// not change while that helper is still running.
        /// </summary>
        private string _portName;
        private IIoCommunicationServer _IORemoteClient = null;
        /// <summary>
        /// _disposed keeps cleanup from running twice. _disposing is set only by an explicit
        /// Dispose and silences error logging in the forwarding methods, because calls made during
        /// teardown fail once the helper is gone.
        /// </summary>
        private Boolean _disposed = false;
        private Boolean _disposing = false;
        private ILogger mLogger;

        /// <summary>
        /// Serialises proxy creation across all instances, so only one Activator.GetObject call
        /// runs at a time.
        /// </summary>
        static readonly object msRemoteGetObjectLock = new object();

        /// <summary>
        /// Matches the one-argument SiclOpen, so the timed overload can start it asynchronously
        /// with BeginInvoke.
        /// </summary>
        private delegate int SiclOpenDelegate(string siclAddress);
        #endregion

        #region Constructors/Destructor
        /// <summary>
        /// Every failure path in this class logs, so a null factory is rejected here instead of
        /// failing later inside a catch block.
        /// </summary>
        public IORemoteClient(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }
            mLogger = loggerFactory.CreateLogger<IORemoteClient>();

            // Counts this instance before any helper exists; the matching decrement happens only
            // in Dispose(bool).
            Interlocked.Increment(ref Counter);
            mLogger.LogDebug(string.Format("Constructor: {0} Instances of IORemoteClient exist.", Counter));
        }

        /// <summary>
        /// Finalizer path: it still stops the helper so an undisposed client does not leave the
        /// process running, but it does not set _disposing, so failures during it are still logged.
        /// </summary>
        ~IORemoteClient()
        {
            Dispose(false);
        }
        #endregion

        #region public methods
        /// <summary>
        /// Must run before any forwarding method. Until it succeeds, RemoteLibraryObject is null
        /// and every call lands in its catch block and returns the failure default. Calling it
        /// again stops the current helper and starts a new one.
        /// </summary>
        public void Initialize()
        {
            bool serverInitialized = InitializeRemoteServer(false);
            // A null proxy means the helper could not be started or reached; callers see this only
            // as RemoteLibraryObject staying null.
            if (RemoteLibraryObject == null)
            {
                return;
            }

            // Activator.GetObject builds the proxy without contacting the helper, so Ready is the
            // first real round trip. Ten tries with a 100 ms pause give the helper about a second
            // to open its channel.
            int maxTries = 10;
            for (int tryNum = 1; tryNum <= maxTries; tryNum++)
            {
                try
                {
                    RemoteLibraryObject.Ready();
                    if (tryNum > 1)
                    {
                        mLogger.LogInformation("{0} succeeded on try {1} of {2}", PortName, tryNum, maxTries);
                    }
                    break;
                }
                catch (Exception e)
                {
                    if (tryNum < maxTries)
                    {
                        // Failures before the last try are logged only as warnings; the pause
                        // gives the helper time to finish starting.
                        mLogger.LogWarning("{0} failed on try {1} of {2}", PortName, tryNum, maxTries);
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        // On the tenth failure the exception is logged and the helper process is
                        // shut down.
                        string msg = string.Format("{0} failed on try {1} of {2}", PortName, tryNum, maxTries);
                        e.Handle(mLogger, msg);
                        StopRemoteServer();
                        _IORemoteClient = null;
                    }
                }
            }

            // Sends the flag stored in the property, so a value assigned before Initialize takes
            // effect in the new helper.
            if (RemoteLibraryObject != null)
            {
                RemoteLibraryObject.SetUseKeysightVisa(UseKeysightVisa);
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup shared by Dispose and the finalizer. Both paths stop the helper and drop the
        /// proxy, because the helper is an external process that would otherwise outlive this
        /// client. Only the explicit path marks _disposing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _disposing = true;
                }

                StopRemoteServer();

                _IORemoteClient = null;

                // This runs only on the first cleanup, so repeated Dispose calls do not lower the
                // count twice.
                Interlocked.Decrement(ref Counter);
                mLogger.LogDebug(string.Format("Dispose: {0} Instances of IORemoteClient exist.", Counter));
                // The logger is released last because the message above still needs it. After this
                // the instance must not be used, since the catch blocks would log through a null
                // logger.
                mLogger = null;
            }
            _disposed = true;
        }
        #endregion

        #region private method declarations
        /// <summary>
        /// Creates a fresh helper and proxy and returns true only when both exist. Any existing
        /// helper is stopped first, so one client never owns two processes.
        /// </summary>
        private bool InitializeRemoteServer(bool testMode)
        {
            bool result = false;
            if (_server != null)
            {
                StopRemoteServer();
                _server = null;
                _IORemoteClient = null;
            }
            int serverNumber;

            // The lock makes the read-and-increment atomic, so two clients in one process never
            // get the same suffix. Trace: after suffix 100 is handed out the counter holds 101, so
            // the next caller resets it and takes 0.
            lock (msRemoteServerNumberLock)
            {
                if (msRemoteServerNumber > 100)
                {
                    msRemoteServerNumber = 0;
                }
                serverNumber = msRemoteServerNumber++;
            }

            // Example: in process 4321 the third helper started gets port IPCPort4321_2. Including
            // the process id keeps names from clashing with other processes that run the same
            // code.
            _portName = string.Format("{0}{1}_{2}", "IPCPort", Process.GetCurrentProcess().Id, serverNumber);
            // Leaves _server null if the helper failed to start or did not become idle in time.
            StartRemoteServer(_portName, testMode);
            if (_server != null)
            {
                // Activator.GetObject only builds a transparent proxy for the ipc URL made from
                // the port and the fixed object URI; no message is sent until a member is called.
                lock (msRemoteGetObjectLock)
                {
                    long initialMemoryUsed = GC.GetTotalMemory(true) / 1024 / 1024;
                    _IORemoteClient = (IIoCommunicationServer)Activator.GetObject(typeof(IIoCommunicationServer),
                        string.Format("ipc://{0}/{1}", _portName, "KeysightIORemoteServerURI"));
                    long finalMemoryUsed = GC.GetTotalMemory(true) / 1024 / 1024;
                }

                // Without a proxy the helper is stopped, so that _server and _IORemoteClient end
                // up null together.
                if (_IORemoteClient != null)
                {
                    result = true;
                }
                else
                {
                    StopRemoteServer();
                    _server = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Launches the helper executable and waits for it to become idle. On any failure it stops
        /// whatever was started, so _server ends up null.
        /// </summary>
        private void StartRemoteServer(string portName, bool testMode)
        {
            bool do32bit = Force32Bit;
            bool retVal = false;
            // Upper limit of 20 seconds on waiting for the helper to reach an idle state.
            int waitForIdleMilliseconds = 20000;

            if (IntPtr.Size == 4)
            {
                // Don't need to force 32-bit, because we're already in 32-bit mode.
                do32bit = false;
            }

            try
            {
                long startingTotalMemory = GC.GetTotalMemory(true) / 1024 / 1024;

                ProcessStartInfo startInfo = new ProcessStartInfo();
                if (do32bit)
                    startInfo.FileName = "32-bit\\DrariTix32.exe";
                else
                    startInfo.FileName = "DrariTix.exe";

                // The helper receives three arguments: this process's id, the port to listen on
                // and the test-mode flag as True or False. Example: 4321 IPCPort4321_2 False.
                startInfo.Arguments = Process.GetCurrentProcess().Id.ToString() + " " + portName + " " + testMode.ToString();
                startInfo.UseShellExecute = false;

                // The logged path is FileName resolved against the current working directory.
                mLogger.LogDebug("Start IO Server from: {0} with {1}.", Path.GetFullPath(startInfo.FileName), startInfo.Arguments);

                _server = Process.Start(startInfo);
                long afterProcessStartTotalMemory = GC.GetTotalMemory(true) / 1024 / 1024;
                // WaitForInputIdle returns false if the helper does not reach an idle message loop
                // within the limit, and that result alone decides whether the helper is kept.
                retVal = _server.WaitForInputIdle(waitForIdleMilliseconds);

                if (_server != null)
                {
                    // Refresh discards cached process information, so Responding reflects the
                    // helper's current state.
                    _server.Refresh();
                    var isResponding = _server.Responding;
                }
                long afterWaitForIdleTotalMemory = GC.GetTotalMemory(true) / 1024 / 1024;
                long finishedTotalMemory = GC.GetTotalMemory(true) / 1024 / 1024;
            }
            catch (System.InvalidOperationException invalidOp)
            {
                // WaitForInputIdle throws this when the process has no graphical interface or has
                // already exited. It is logged only at debug level, and because retVal is still
                // false the helper is stopped below.
                mLogger.LogDebug("{0}", invalidOp.GetFullExceptionMessage());
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger, "");
            }
            // Any path that did not confirm an idle helper, including exceptions, ends with the
            // process stopped and _server null.
            if (!retVal)
            {
                StopRemoteServer();
            }
        }

        /// <summary>
        /// Shuts the helper down gently first and by force if needed. It signals the named event
        /// formed from the port name plus C, waits up to 10 seconds, then kills the process and
        /// waits up to 5 more. It does nothing when no helper exists.
        /// </summary>
        private void StopRemoteServer()
        {
            if (_server != null)
            {
                try
                {
                    // Refresh makes HasExited current before deciding whether a shutdown is
                    // needed.
                    _server.Refresh();
                    if (!_server.HasExited)
                    {
                        // The event is opened, not created, so it exists only if the helper made
                        // it. A zero or -1 handle means it could not be opened, and the wait below
                        // then simply runs out.
                        IntPtr waitForEvent = GlobalObjectsNative.OpenEvent(2031619, false, _portName + "C");
                        if (waitForEvent != IntPtr.Zero && waitForEvent != new IntPtr(-1))
                        {
                            GlobalObjectsNative.SetEvent(waitForEvent);
                            GlobalObjectsNative.CloseHandle(waitForEvent);
                        }

                        _server.WaitForExit(10000);
                        // If the helper ignored the event, or the event was missing, the process
                        // is killed; CloseMainWindow is tried first, but Kill follows either way.
                        if (!_server.HasExited)
                        {
                            _server.CloseMainWindow();
                            _server.Kill();
                            _server.WaitForExit(5000);
                        }
                    }
                    // The Process object is disposed on both the normal and the failure path, so
                    // its handle is released.
                    _server.Dispose();
                }
                catch (Exception ex)
                {
                    // If anything above threw, the same forced kill is attempted before the
                    // exception is logged.
                    if (!_server.HasExited)
                    {
                        _server.CloseMainWindow();
                        _server.Kill();
                        _server.WaitForExit(5000);
                    }
                    _server.Dispose();
                    ex.Handle(mLogger, "");
                }
            }
            // Cleared in every case, so callers can rely on a null _server meaning there is no
            // helper.
            _server = null;
        }
        #endregion

        #region public process handling functions
        /// <summary>
        /// Stored locally and sent to the helper only by Initialize. Changing it later has no
        /// effect on a running helper unless the setter method below is called.
        /// </summary>
        public bool UseKeysightVisa { get; set; }

        /// <summary>
        /// Changes the setting in the running helper directly. It does not update the property, so
        /// a later Initialize sends the property's value instead.
        /// </summary>
        public virtual void SetUseKeysightVisa(bool useKeysightVisa)
        {
            try
            {
                RemoteLibraryObject.SetUseKeysightVisa(useKeysightVisa);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
        }

        /// <summary>
        /// Returns true when the helper cannot be asked, so a failed query reads as the setting
        /// being on.
        /// </summary>
        public virtual bool GetUseKeysightVisa()
        {
            bool retVal = true;
            try
            {
                retVal = RemoteLibraryObject.GetUseKeysightVisa();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    mLogger.LogError(ex.ToString(), "IORemoteClient.GetUseKeysightVisa");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Read only when a helper is started, and ignored in a 32-bit process.
        /// </summary>
        public bool Force32Bit { get; set; }

        /// <summary>
        /// Null until Initialize succeeds and again after Dispose. The forwarding methods call it
        /// without a null check and rely on their catch blocks.
        /// </summary>
        public IIoCommunicationServer RemoteLibraryObject
        {
            get { return _IORemoteClient; }
        }

        public string PortName
        {
            get { return _portName; }
        }
        #endregion

        #region INativeIo Members
        /// <summary>
        /// Runs the one-argument SiclOpen on a thread-pool thread through the delegate's
        /// BeginInvoke and waits at most timeout. If the open finishes in time, its id is returned.
        /// Otherwise hasCompleted is false, 0 is returned and the open keeps running in the
        /// background; the session it opens is closed when it finishes.
        /// </summary>
        public virtual int SiclOpen(string siclAddress, TimeSpan timeout, out bool hasCompleted)
        {
            int result = 0;
            hasCompleted = false;
            SiclOpenDelegate asyncCallback = new SiclOpenDelegate(SiclOpen);

            IAsyncResult asyncResult = asyncCallback.BeginInvoke(siclAddress, null, null);

            // Wait for completion
            asyncResult.AsyncWaitHandle.WaitOne(timeout, false);
            hasCompleted = asyncResult.IsCompleted;
            if (hasCompleted)
            {
                // EndInvoke is reached only when the work has finished, so it does not block. The
                // inner SiclOpen catches its own exceptions, so nothing is rethrown here.
                result = asyncCallback.EndInvoke(asyncResult);
                asyncResult.AsyncWaitHandle.Close();
            }
            else
            {
                ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle,
                    (state, timedOut) => { SiclClose(asyncCallback.EndInvoke(asyncResult)); asyncResult.AsyncWaitHandle.Close(); },
                    null, Timeout.Infinite, true);
            }
            return result;
        }

        /// <summary>
        /// Tries the open up to three times and stops at the first attempt that does not throw. The
        /// returned id is whatever the helper last returned, or 0 if every attempt threw. The
        /// outcome is also kept in _siclOpenExceptionError for SiclIgeterrno.
        /// </summary>
        public virtual int SiclOpen(string siclAddress)
        {
            int result = 0;
            int maxTries = 3;
            int i = 0;
            string errorString = string.Empty;

            for (i = 1; i <= maxTries; i++)
            {
                try
                {
                    result = RemoteLibraryObject.SiclOpen(siclAddress);
                    _siclOpenExceptionError = 0;
                }
                catch (DllNotFoundException df)
                {
                    // For a missing native library, only the text before the first parenthesis is
                    // kept for the summary logged after the loop.
                    if (!_disposing)
                    {
                        _siclOpenExceptionError = 128;
                        errorString = df.ToString();
                        int locateIndex = errorString.IndexOf("(");
                        if (locateIndex >= 0)
                            errorString = errorString.Substring(0, locateIndex);
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the branch above, this records the error code even during disposal;
                    // only the logging is suppressed.
                    _siclOpenExceptionError = 128;
                    if (!_disposing)
                    {
                        mLogger.LogError("({0}): {1} {2}", siclAddress, ex.ToString(), Environment.StackTrace);
                    }
                }

                // A call that returns normally resets the code to 0 and ends the loop; otherwise
                // the next attempt follows at once, with no pause.
                if (_siclOpenExceptionError == 0)
                    break;
            }

            // Nothing is logged when the first attempt succeeds. After retries, the final state
            // picks the message. Example: failures on tries 1 and 2 and success on try 3 leave i
            // at 3 and log an information line.
            if (i > 1)
            {
                if (_siclOpenExceptionError == 128)
                {
                    mLogger.LogError("({0}) try {1}: {2}", siclAddress, i, errorString);
                }
                else
                {
                    mLogger.LogInformation("({0}) try {1} succeeded.", siclAddress, i);
                }
            }

            return result;
        }

        /// <summary>
        /// Id 0 is never sent to the helper. That case and any remote exception both return 128.
        /// The session calls that follow use the same zero-id guard and default.
        /// </summary>
        public virtual int SiclClose(int id)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclClose(id);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards the timeout value unchanged; no range is checked here.
        /// </summary>
        public virtual int SiclItimeout(int id, int timeoutval)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclItimeout(id, timeoutval);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// data is passed by reference, so the helper's reply replaces the caller's buffer.
        /// </summary>
        public virtual int SiclIcmd(int id, int docmd, ref byte[] data)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclIcmd(id, docmd, ref data);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "SiclIcmd");
                }
            }
            return result;
        }

        /// <summary>
        /// Same command path for integer arrays; data is likewise replaced by the helper's reply.
        /// </summary>
        public virtual int SiclIcmd(int id, int docmd, ref int[] data)
        {
            int result = 128;

            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclIcmd(id, docmd, ref data);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIcmd");
                }
            }
            return result;
        }

        /// <summary>
        /// Combines the helper's error number with the one kept locally by SiclOpen. A nonzero
        /// remote value wins. When the helper reports 0, the kept code is returned and reset, so an
        /// open that threw is reported as 128 exactly once.
        /// </summary>
        public virtual int SiclIgeterrno()
        {
            int result = 128;
            try
            {
                result = RemoteLibraryObject.SiclIgeterrno();
                if (result == 0)
                {
                    result = _siclOpenExceptionError;
                    _siclOpenExceptionError = 0;
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIgeterrno");
                }
            }
            return result;
        }

        /// <summary>
        /// An empty result means either that the helper returned one or that the call failed; the
        /// two cases look the same.
        /// </summary>
        public virtual string SiclIgeterrstr(int errno)
        {
            string result = string.Empty;
            try
            {
                result = RemoteLibraryObject.SiclIgeterrstr(errno);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIgeterrstr");
                }
            }
            return result;
        }

        /// <summary>
        /// The helper writes pdata only when the id is nonzero and the call goes through; otherwise
        /// the caller's value is left as it was passed.
        /// </summary>
        public virtual int SiclIgetintftype(int id, ref int pdata)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclIgetintftype(id, ref pdata);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIgetintftype");
                }
            }
            return result;
        }

        /// <summary>
        /// Same guard and by-reference output as the interface-type query above.
        /// </summary>
        public virtual int SiclIgetsesstype(int id, ref int pdata)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclIgetsesstype(id, ref pdata);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIgetsesstype");
                }
            }
            return result;
        }

        /// <summary>
        /// The result parameter carries the bus status; the method's own return value is the call
        /// status, which defaults to 128.
        /// </summary>
        public virtual int SiclIgpibbusstatus(int id, int request, ref int result)
        {
            int retVal = 128;
            try
            {
                if (id != 0)
                {
                    retVal = RemoteLibraryObject.SiclIgpibbusstatus(id, request, ref result);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIgpibbusstatus");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns 128 for id 0 without contacting the helper.
        /// </summary>
        public virtual int SiclIvxiwaitnormop(int id)
        {
            int result = 128;
            try
            {
                if (id != 0)
                {
                    result = RemoteLibraryObject.SiclIvxiwaitnormop(id);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.SiclIvxiwaitnormop");
                }
            }
            return result;
        }

        /// <summary>
        /// This call returns no status, so a failure is visible only in the log.
        /// </summary>
        public virtual void Sicl_read_hw_info()
        {
            try
            {
                RemoteLibraryObject.Sicl_read_hw_info();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.Sicl_read_hw_info");
                }
            }
        }

        /// <summary>
        /// Starts a bus search and reports the controller's address. The default of true is
        /// returned even when the remote call throws.
        /// </summary>
        public virtual bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            bool result = true;
            controllerAddress = -1;

            try
            {
                result = RemoteLibraryObject.GPIBSearchInitialize(id, out controllerAddress);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.GPIBSearchInitialize");
                }
            }
            // Masking keeps only the low five bits, which limits the address to 0 through 31.
            // Example: when the call throws, the -1 set above becomes 31; a returned 37 would
            // become 5.
            controllerAddress = controllerAddress & 0x1F;

            return result;
        }

        /// <summary>
        /// Ends the search started by GPIBSearchInitialize; failures are only logged.
        /// </summary>
        public virtual void GPIBSearchUninitialize(int id)
        {
            try
            {
                RemoteLibraryObject.GPIBSearchUninitialize(id);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
        }

        /// <summary>
        /// Returns false when the helper cannot be reached, so a communication failure looks the
        /// same as finding no device at that address.
        /// </summary>
        public virtual bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            bool result = false;
            try
            {
                result = RemoteLibraryObject.GPIBDevFound(id, ctlrPrimAddr, primAddr, secAddr);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.GPIBDevFound");
                }
            }
            return result;
        }

        /// <summary>
        /// Same rule as the bus check above: a failure reads as no device at the logical address.
        /// </summary>
        public virtual bool VXIDevFound(int id, int logicalAddress)
        {
            bool result = false;
            try
            {
                result = RemoteLibraryObject.VXIDevFound(id, logicalAddress);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.VXIDevFound");
                }
            }
            return result;
        }

        /// <summary>
        /// findData is passed by reference and may be replaced by the helper's result. Unlike the
        /// session calls above, this method has no zero-id guard.
        /// </summary>
        public virtual int USBFindDevice(int id, ref byte[] findData)
        {
            int result = 128;
            try
            {
                result = RemoteLibraryObject.USBFindDevice(id, ref findData);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.USBFindDevice");
                }
            }
            return result;
        }

        #endregion

        #region IVisaIo Members
        /// <summary>
        /// Opens the default resource manager through the helper and retries up to three times, but
        /// only for a missing native library. Any other exception, or a missing library during
        /// disposal, ends the loop at once with the current status. Success breaks immediately,
        /// with session as the helper set it.
        /// </summary>
        public virtual int ViOpenDefaultRM(out int session)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            session = 0;

            int maxTries = 3;
            int i = 0;
            string errorString = string.Empty;

            for (i = 1; i <= maxTries; i++)
            {
                try
                {
                    // Cleared at the start of each try, so a success after an earlier
                    // missing-library failure is logged as a success.
                    errorString = string.Empty;
                    result = RemoteLibraryObject.ViOpenDefaultRM(out session);
                    break;
                }
                catch (DllNotFoundException df)
                {
                    // A missing library replaces the default status with a separate code, so
                    // callers can tell it apart from a general failure.
                    result = -1073807202;
                    if (!_disposing)
                    {
                        df.Handle(mLogger, "");
                        errorString = df.ToString();
                        int locateIndex = errorString.IndexOf("(");
                        if (locateIndex >= 0)
                            errorString = errorString.Substring(0, locateIndex);
                    }
                    else
                    {
                        break;
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    if (!_disposing)
                    {
                        ex.Handle(mLogger, "");
                    }
                    break;
                }
            }

            // Example: a missing library on try 1 and success on try 2 leave i at 2 and
            // errorString empty, so an information line reports try 2.
            if (i > 1)
            {
                if (errorString.Length > 0)
                {
                    mLogger.LogError("After {0} tries: {1}", i, errorString);
                }
                else
                {
                    mLogger.LogInformation("Try {0} succeeded.", i);
                }
            }

            return result;
        }

        /// <summary>
        /// vi is 0 whenever the call fails with an exception, so a failed open never hands back a
        /// stale handle.
        /// </summary>
        public virtual int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            vi = 0;
            try
            {
                result = RemoteLibraryObject.ViOpen(sesn, viDesc, mode, timeout, out vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the same fixed failure status as the rest of the VISA section whenever the
        /// helper cannot be called.
        /// </summary>
        public virtual int ViClose(int vi)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViClose(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViClose");
                }
            }
            return result;
        }

        /// <summary>
        /// Not virtual, unlike most wrappers here, so a derived class cannot replace it.
        /// </summary>
        public int ViFlush(int vi, short mask)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViFlush(vi, mask);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViFlush");
                }
            }
            return result;
        }

        /// <summary>
        /// The caller's status is passed to the helper as an out argument, so its incoming value is
        /// ignored and is overwritten whenever the call goes through.
        /// </summary>
        public int ViReadSTB(int vi, ref short status)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViReadSTB(vi, out status);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViReadSTB");
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards the clear request unchanged and returns the failure status if the helper cannot
        /// be reached.
        /// </summary>
        public virtual int ViClear(int vi)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViClear(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViClear");
                }
            }
            return result;
        }

        /// <summary>
        /// accessKey is passed by ref here but as out to the helper, so the caller's builder is
        /// replaced by the one the helper returns. Failures are written with LogError instead of
        /// Handle.
        /// </summary>
        public virtual int ViLock(int vi, int lockType, int timeout, string requestedKey, ref System.Text.StringBuilder accessKey)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViLock(vi, lockType, timeout, requestedKey, out accessKey);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    mLogger.LogError(ex.ToString(), "IORemoteClient.ViUnlock");
                }
            }
            return result;
        }

        /// <summary>
        /// Releases a lock taken through ViLock; vi is forwarded unchanged.
        /// </summary>
        public virtual int ViUnlock(int vi)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViUnlock(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViUnlock");
                }
            }
            return result;
        }

        /// <summary>
        /// Starts a resource search. vi is the find handle to pass to ViFindNext, retCount is the
        /// number of matches and desc holds the first match. vi and retCount are 0 if the call
        /// throws.
        /// </summary>
        public virtual int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref System.Text.StringBuilder desc)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            vi = 0;
            retCount = 0;
            try
            {
                result = RemoteLibraryObject.ViFindRsrc(sesn, expr, out vi, out retCount, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViFindRsrc");
                }
            }

            return result;
        }

        /// <summary>
        /// Continues the search started by ViFindRsrc; desc is replaced with the next description.
        /// </summary>
        public virtual int ViFindNext(int vi, ref System.Text.StringBuilder desc)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViFindNext(vi, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViFindNext");
                }
            }
            return result;
        }

        /// <summary>
        /// Parses a resource string in the helper. The two shorts and three builders are passed by
        /// reference, so they keep the caller's contents if the call throws.
        /// </summary>
        public virtual int ViParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, 
            ref System.Text.StringBuilder rsrcClass, ref System.Text.StringBuilder expandedUnaliasedName, ref System.Text.StringBuilder aliasIfExists)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViParseRsrcEx(sesn, desc, ref intfType, ref intfNum, ref rsrcClass, ref expandedUnaliasedName, ref aliasIfExists);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViParseRsrcEx");
                }
            }
            return result;
        }

        /// <summary>
        /// The typed overloads of ViGetAttribute differ only in the width of the value, and each
        /// out value is 0 after a failed call.
        /// </summary>
        public virtual int ViGetAttribute(int vi, int attrName, out byte attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            attrValue = 0;
            try
            {
                result = RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViGetAttribute");
                }
            }
            return result;
        }

        public virtual int ViGetAttribute(int vi, int attrName, out short attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            attrValue = 0;
            try
            {
                result = RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "IORemoteClient.ViGetAttribute");
                }
            }
            return result;
        }

        public virtual int ViGetAttribute(int vi, int attrName, out int attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            attrValue = 0;
            try
            {
                result = RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// The string form fills the caller's builder by reference instead of through an out value,
        /// so the builder is left as it was if the call throws.
        /// </summary>
        public virtual int ViGetAttribute(int vi, int attrName, ref System.Text.StringBuilder attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViGetAttribute(vi, attrName, ref attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// The setter overloads mirror the getters by value width. The value is sent as given, with
        /// no range checks here.
        /// </summary>
        public virtual int ViSetAttribute(int vi, int attrName, byte attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        public virtual int ViSetAttribute(int vi, int attrName, short attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }
        public virtual int ViSetAttribute(int vi, int attrName, int attrValue)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }
        /// <summary>
        /// Forwards the remote-enable mode unchanged to the helper.
        /// </summary>
        public virtual int ViGpibControlREN(int vi, short mode)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViGpibControlREN(vi, mode);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// buffer is passed by reference, so the helper can hand back a new array. retCount gives
        /// the number of valid bytes and is 0 after a failure.
        /// </summary>
        public virtual int ViRead(int vi, ref byte[] buffer, int count, out int retCount)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            retCount = 0;
            try
            {
                result = RemoteLibraryObject.ViRead(vi, ref buffer, count, out retCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// String form of ViRead; asciiResults stays empty when the call throws.
        /// </summary>
        public virtual int ViRead(int vi, out string asciiResults, int maxCount)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            asciiResults = string.Empty;
            try
            {
                result = RemoteLibraryObject.ViRead(vi, out asciiResults, maxCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// retCount reports how many bytes the helper wrote and stays 0 if the call throws.
        /// </summary>
        public virtual int ViWrite(int vi, byte[] buffer, int count, out int retCount)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            retCount = 0;
            try
            {
                result = RemoteLibraryObject.ViWrite(vi, buffer, count, out retCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// writeFmt is sent as a finished string, and no formatting arguments are passed with it.
        /// </summary>
        public virtual int ViPrintf(int vi, string writeFmt)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViPrintf(vi, writeFmt);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// desc is filled by reference with the helper's text for the given status code.
        /// </summary>
        public virtual int ViStatusDesc(int vi, int status, ref System.Text.StringBuilder desc)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.ViStatusDesc(vi, status, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }
        #endregion

        #region IVisaConflictManagerIo Members
        /// <summary>
        /// The conflict-manager calls below share one pattern. They return the VISA failure status
        /// when the helper cannot be reached, and their out values are set to zero beforehand.
        /// </summary>
        public virtual int VISACM_Initialize()
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_Initialize();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the conflict-manager session in the helper; failures are logged unless disposal
        /// is under way.
        /// </summary>
        public virtual int VISACM_Close()
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_Close();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// The store-conflicts setting travels as a short flag in both directions.
        /// </summary>
        public virtual int VISACM_SetStoreConflictsOnly(short storeConflicts)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_SetStoreConflictsOnly(storeConflicts);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// conflictSetting is 0 if the call throws, so check the status before trusting it.
        /// </summary>
        public virtual int VISACM_GetStoreConflictsOnly(out short conflictSetting)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            conflictSetting = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetStoreConflictsOnly(out conflictSetting);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// filename is replaced by reference with the path the helper reports.
        /// </summary>
        public virtual int VISACM_GetConflictTableFilename(ref System.Text.StringBuilder filename)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_GetConflictTableFilename(ref filename);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// numberRsrcs reads 0 after a failure, which looks like an empty table to a caller that
        /// loops over resource indexes.
        /// </summary>
        public virtual int VISACM_GetResourceCount(out int numberRsrcs)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            numberRsrcs = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetResourceCount(out numberRsrcs);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Clears handler entries in the helper's table; only the status comes back.
        /// </summary>
        public virtual int VISACM_ClearResourceHandlersFromTable()
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_ClearResourceHandlersFromTable();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// All six arguments are forwarded unchanged; this class does not validate them.
        /// </summary>
        public virtual int VISACM_CreateHandler(short interfaceType, short interfaceNumber, string sessionType,
            string guid_SRM, short conflictHandlerType, string comments)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType,
                    guid_SRM, conflictHandlerType, comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// A handler is identified here by interface, session type and identifier together.
        /// </summary>
        public virtual int VISACM_DeleteHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// This variant removes handlers by identifier alone.
        /// </summary>
        public virtual int VISACM_DeleteHandlerByGUID(string guid_SRM)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_DeleteHandlerByGUID(guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// resourceIndex is forwarded without any bounds check.
        /// </summary>
        public virtual int VISACM_DeleteResourceByIndex(int resourceIndex)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_DeleteResourceByIndex(resourceIndex);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// guid_SRM receives the chosen handler's identifier by reference; conflictHandlerType is 0
        /// if the call throws.
        /// </summary>
        public virtual int VISACM_FindChosenHandler(short interfaceType, short interfaceNumber, string sessionType,
            ref System.Text.StringBuilder guid_SRM, out short conflictHandlerType)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            conflictHandlerType = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType,
                    ref guid_SRM, out conflictHandlerType);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one table entry by index. The three shorts are zeroed first, so a failed call
        /// reports an entry with no handlers.
        /// </summary>
        public virtual int VISACM_QueryResource(int resourceIndex, out short interfaceType, out short interfaceNumber,
            ref System.Text.StringBuilder sessionType, out short numHandlers)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            interfaceType = 0;
            interfaceNumber = 0;
            numHandlers = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_QueryResource(
                    resourceIndex, out interfaceType, out interfaceNumber, ref sessionType, out numHandlers);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Handler entries are addressed by a resource index plus a handler index; both builders
        /// keep their contents if the call throws.
        /// </summary>
        public virtual int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex,
            ref System.Text.StringBuilder guid_SRM, out short conflictHandlerType, ref System.Text.StringBuilder comments)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            conflictHandlerType = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_QueryResourceHandler(
                    resourceIndex, handlerIndex, ref guid_SRM, out conflictHandlerType, ref comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// guid_SRM is filled by reference with the identifier of the preferred VISA.
        /// </summary>
        public virtual int VISACM_GetVisaPreferred(ref System.Text.StringBuilder guid_SRM)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_GetVisaPreferred(ref guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the preferred VISA by its identifier.
        /// </summary>
        public virtual int VISACM_SetVisaPreferred(string guid_SRM)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_SetVisaPreferred(guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// numberOfVisas is 0 after a failure.
        /// </summary>
        public virtual int VISACM_GetInstalledVisaCount(out int numberOfVisas)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            numberOfVisas = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetInstalledVisaCount(out numberOfVisas);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one installed VISA by index. vendorID is 0 if the call throws, and the four
        /// builders are left as passed.
        /// </summary>
        public virtual int VISACM_GetInstalledVisa(int index, out short vendorID,
           ref System.Text.StringBuilder guid_SRM, ref System.Text.StringBuilder visaPathLocation, ref System.Text.StringBuilder visaFriendlyName, ref System.Text.StringBuilder comments)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            vendorID = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetInstalledVisa(index, out vendorID, ref guid_SRM, ref visaPathLocation, ref visaFriendlyName, ref comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// enabled is 0 after a failure, which looks the same as a disabled VISA; check the status
        /// first.
        /// </summary>
        public virtual int VISACM_GetVisaEnabled(string guid_SRM, out short enabled)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            enabled = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetVisaEnabled(guid_SRM, out enabled);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards the enabled flag unchanged for the given identifier.
        /// </summary>
        public virtual int VISACM_SetVisaEnabled(string guid_SRM, short enabled)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_SetVisaEnabled(guid_SRM, enabled);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// fileOnDiskWasNewer is 0 when the call throws, which looks the same as a reported 0, so
        /// check the status first.
        /// </summary>
        public virtual int VISACM_FlushConflictFile(short behavior, out short fileOnDiskWasNewer)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            fileOnDiskWasNewer = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// isDirty follows the same rule: 0 after a failure.
        /// </summary>
        public virtual int VISACM_GetIsDirty(out short isDirty)
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            isDirty = 0;
            try
            {
                result = RemoteLibraryObject.VISACM_GetIsDirty(out isDirty);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the helper to reload its conflict file; only the status comes back.
        /// </summary>
        public virtual int VISACM_ReloadFile()
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_ReloadFile();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Empties the helper's whole conflict table; like every wrapper here, an exception becomes
        /// the failure status rather than being rethrown.
        /// </summary>
        public virtual int VISACM_ClearEntireTable()
        {
            int result = VisaConstants.VI_ERROR_SYSTEM_ERROR;
            try
            {
                result = RemoteLibraryObject.VISACM_ClearEntireTable();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    ex.Handle(mLogger, "");
                }
            }
            return result;
        }
        #endregion
    }
}
