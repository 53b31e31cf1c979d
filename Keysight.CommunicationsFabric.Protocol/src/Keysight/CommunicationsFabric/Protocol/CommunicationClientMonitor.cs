/*
 * Keeps a client connection alive. The constructor starts MonitorConn on a pool thread, which asks
 * the notifier for an IO and initializes it with this object as its notifier. It then blocks on
 * OpenWaitHandle and CloseWaitHandle until that connection ends, and tries again. IO callbacks for
 * established, message and disconnect set those handles, update ioConnected and feed a
 * ConnectionStateTracker, which reports back through onStatus and sends through send. commIo,
 * ioConnected, closed and retrySleepTime are shared between the monitor thread and the IO callback
 * threads, and Close sets closed and closes the IO so the loop can end.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Monitor and manage client connection.
    /// Many threads invoke public methods, need to provide thread safety
    /// </summary>
    ///
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "none")]
    internal partial class CommunicationClientMonitor : CommunicationClientMonitor.ICommunicationClientControl, ICommunicationNotifier
    {
        /// <summary>
        /// Default notifier: it picks a pipe or TCP IO from the hostport argument, wraps it in a
        /// client-side authenticator, relays status changes to an optional callback and signals a
        /// manual-reset event on connection.
        /// </summary>
        internal class MonitorNotifierAdapter : ICommunicationClientMonitorNotifier, IDisposable
        {
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
            private readonly Logger log;
            private readonly StatusChangeHandler onStatusUpdateCallback;
            /// <summary>
            /// Manual-reset, so once OnConnected sets it, it stays signaled for every later waiter;
            /// OnDisconnected does not reset it.
            /// </summary>
            private EventWaitHandle connectedEvent;

            internal MonitorNotifierAdapter(Logger log, StatusChangeHandler onStatusUpdateCallback = null)
            {
                SetConnectedEvent(new EventWaitHandle(false, EventResetMode.ManualReset));
                this.log = log;
                this.onStatusUpdateCallback = onStatusUpdateCallback;
            }

            internal EventWaitHandle GetConnectedEvent()
            {
                return connectedEvent;
            }

            private void SetConnectedEvent(EventWaitHandle handle)
            {
                connectedEvent = handle;
            }

            #region ICommunicationClientMonitorNotifier Members

            ICommunicationIO ICommunicationClientMonitorNotifier.GetCommunicationIO(ArgMap args)
            {
                this.log.Debug("getCommIo");

                // A missing hostport defaults to "tcp:", so only values starting with "pipe:"
                // (ordinal, case-sensitive) select a pipe.
                String hostPort = args.GetString("hostport", "tcp:");

                ICommunicationIO commIO;
                if (hostPort.StartsWith("pipe:", StringComparison.Ordinal))
                {
                    commIO = new CommunicationIOPipe();
                }
                else
                {
                    commIO = new CommunicationIOTcpSocket();
                }

                // Wrapped with isClient true, so the authenticator runs the client side of the
                // handshake before reporting the connection upward.
                commIO = new CommunicationIOAuthenticator(true, commIO);

                return commIO;
            }

            void ICommunicationClientMonitorNotifier.OnConnected(ArgMap arg)
            {
                log.Debug("onConnect");
                if (onStatusUpdateCallback != null)
                {
                    onStatusUpdateCallback(ConnectionStateTracker.StatusEnum.Connected);
                }

                // Set after the callback has run, so a thread released by the event sees the
                // status update already delivered.
                GetConnectedEvent().Set();
            }

            void ICommunicationClientMonitorNotifier.OnDisconnected(DisconnectError error, String reason)
            {
                log.Debug("onDisconnect");
                if (onStatusUpdateCallback != null)
                {
                    onStatusUpdateCallback(ConnectionStateTracker.StatusEnum.Disconnected);
                }
            }

            #endregion

            public void Dispose()
            {
                DisposeResources(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void DisposeResources(bool disposing)
            {
                if (disposing)
                {
                    // The null check makes repeated Dispose calls harmless: the handle is closed
                    // once and then cleared.
                    if (GetConnectedEvent() != null)
                    {
                        GetConnectedEvent().Close();
                        SetConnectedEvent(null);
                    }
                }
            }
        }

        /// <summary>
        /// Retry delay limits in milliseconds: MonitorConn adds RETRY_INC_SLEEP_TIME before each
        /// attempt until the delay reaches 15000, and each received message subtracts
        /// RETRY_DEC_TIME.
        /// </summary>
        private const long RETRY_SLEEP_TIME = 15000;
        private const long RETRY_INC_SLEEP_TIME = 200;
        private const long RETRY_DEC_TIME = 10;
        internal delegate void StatusChangeHandler(ConnectionStateTracker.StatusEnum status);

        private readonly ICommunicationContext commMgr;
        private readonly ArgMap mapArgs;
        private readonly ICommunicationClientMonitorNotifier clientNotifier;
        private readonly Logger log;
        private readonly EventWaitHandle OpenWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private readonly EventWaitHandle CloseWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private ICommunicationIO commIo;
        private bool ioConnected;
        private readonly ConnectionStateTracker stateTracker;
        private bool closed;
        /// <summary>
        /// Starts at 0, so the first attempt happens without sleeping. Received messages can push
        /// it down to -210; from there the next attempts run at -10 and then 190, so they sleep
        /// little or not at all.
        /// </summary>
        private long retrySleepTime = 0;
        /// <summary>
        /// A static counter shared by all instances, used only to number the loggers "CCM #1", "CCM
        /// #2" and so on.
        /// </summary>
        private static int ccmCount = 0;

        public CommunicationClientMonitor(ICommunicationManager manager, ArgMap parameters, ICommunicationClientMonitorNotifier notifier)
        {
            // The manager must also implement ICommunicationContext; otherwise this cast throws
            // InvalidCastException.
            commMgr = (ICommunicationContext)manager;
            mapArgs = parameters;
            clientNotifier = notifier;

            ccmCount++;
            int ccmNum = ccmCount;
            log = LogManager.GetLogger("CCM #" + Convert.ToString(ccmNum, CultureInfo.InvariantCulture));
            stateTracker = new ConnectionStateTracker(commMgr, false, this, log);
            // Runs last, after every field is set, because the monitor thread begins using them at
            // once.
            MonitorThreadStart();
        }

        internal String RemoteId
        {
            get
            {
                return stateTracker?.GetRemoteId();
            }
        }

        #region ICommunicationNotifier methods

        void ICommunicationNotifier.OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters)
        {
            OnConnectionEstablished(io, connectionParameters);
        }

        protected void OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters)
        {
            // The lock keeps the signal, the flag and the tracker notification from interleaving
            // with OnConnectionDisconnect.
            lock (this)
            {
                OpenWaitHandle.Set();
                ioConnected = true;
                stateTracker.notifyOpen();
            }
        }

        void ICommunicationNotifier.OnMessageReceived(ArgMap message)
        {
            OnMessageReceived(message);
        }

        protected void OnMessageReceived(ArgMap message)
        {
            // Messages that arrive before the connection is established, or after it drops, are
            // discarded.
            if (!ioConnected)
            {
                return;
            }

            //Valid message is received, reduce retry time
            if (retrySleepTime >= -RETRY_INC_SLEEP_TIME)
            {
                // Each message lowers the delay by 10 ms until it falls below -200. For example,
                // after three failed attempts retrySleepTime is 600, and 20 messages bring it to
                // 400.
                retrySleepTime -= RETRY_DEC_TIME;
            }

            RawMessage rmsg = new RawMessage(message, commMgr.LocalNodeId);
            stateTracker.processInMessage(rmsg);
        }

        void ICommunicationNotifier.OnConnectionDisconnect(DisconnectError errCode, String reason)
        {
            OnConnectionDisconnect(errCode, reason);
        }

        protected void OnConnectionDisconnect(DisconnectError errCode, String reason)
        {
            if (log.IsInfoEnabled)
            {
                log.Info(String.Format(CultureInfo.InvariantCulture, "Disconnect: {0} ({1})", new object[] { reason, errCode }));
            }

            if (errCode == DisconnectError.Closed)
            {
                //in case local client was closed, must treat peer as being disconnected
                errCode = DisconnectError.Disconnected;
            }

            lock (this)
            {
                stateTracker?.notifyClose(errCode);
                ioConnected = false;
                // Both handles are set. CloseWaitHandle ends the monitor thread's wait for this
                // connection, and OpenWaitHandle releases it if the connection dropped before it
                // was ever established.
                CloseWaitHandle.Set();
                OpenWaitHandle.Set();
                // Cleared so that closeConnection and send no longer reach the finished IO.
                commIo = null;
            }
        }

        #endregion

        void ICommunicationClientControl.closeConnection()
        {
            // Copied to a local because OnConnectionDisconnect may set commIo to null on another
            // thread between the check and the call.
            ICommunicationIO io = commIo;
            if (io != null)
            {
                io.Close();
            }
        }

        private void MonitorThreadStart()
        {
            if (closed)
            {
                return;
            }

            stateTracker.startHandler();
            // MonitorConn then runs on a pool thread for the life of this object.
            MThreadPool.QueueUserWorkItem(new Action(MonitorConn), "CCM.startThread");
        }

        //Try to reOpen if the current Open is not successful
        protected void MonitorConn()
        {
            // Reported to the tracker when the loop ends; it stays Closed unless a non-retryable
            // connection error changes it to Error.
            ConnectionStateTracker.StatusEnum status = ConnectionStateTracker.StatusEnum.Closed;
            do
            {
                // The delay grows with each attempt: 0 before the first, then 200, 400 ms and so
                // on, stopping once the value reaches 15000.
                if (retrySleepTime > 0)
                {
                    Thread.Sleep((int)retrySleepTime); //reduce retries/second from repeated failed connections from replicates
                }

                if (retrySleepTime < RETRY_SLEEP_TIME)
                {
                    retrySleepTime += RETRY_INC_SLEEP_TIME; //reduce retries/second from repeated failed connections from replicates
                }

                // Checked after sleeping, so a Close during the delay ends the loop without
                // another attempt.
                if (closed)
                {
                    break;
                }

                try
                {
                    log.Info("Attempting connection");

                    // Reset before each attempt so the waits below see only this attempt's
                    // signals.
                    OpenWaitHandle.Reset();
                    CloseWaitHandle.Reset();

                    // Stored in commIo before Init so that closeConnection can close it while Init
                    // or the handshake is still running.
                    commIo = clientNotifier.GetCommunicationIO(mapArgs);
                    ICommunicationIO io = commIo;
                    if (io == null)
                    {
                        log.Error("Unable to get CommIo");
                        throw new CommunicationIOException(DisconnectError.UnableToConnect, string.Empty);
                    }

                    // Close may have run while the IO was being created; breaking here leaves the
                    // loop without initializing it or waiting.
                    if (closed)
                    {
                        break;
                    }

                    // Init registers this object as the IO's notifier, and its callbacks later set
                    // the wait handles.
                    io.Init(mapArgs, this);
                }
                catch (CommunicationIOException e)
                {
                    // Both handles are signaled so the waits below return at once and the loop
                    // goes on to its next pass.
                    OpenWaitHandle.Set();
                    CloseWaitHandle.Set();

                    log.Error("Exception creating connection", e);

                    switch (e.ErrorCode)
                    {
                        // For these three errors hostAllowsRetry returns false, so status becomes
                        // Error, closed is set and the loop ends after the waits.
                        case DisconnectError.UnableToConnect:
                        case DisconnectError.AuthenticationFailed:
                        case DisconnectError.InvalidConfiguration:
                            ((ICommunicationClientControl)this).closeConnection();
                            // Check for retry
                            if (!hostAllowsRetry())
                            {
                                status = ConnectionStateTracker.StatusEnum.Error;
                                closed = true;
                            }
                            break;
                        default:
                            break;
                    }

                }
                catch (Exception e)
                {
                    // Any other exception only signals the handles, so the loop retries after the
                    // next delay.
                    OpenWaitHandle.Set();
                    CloseWaitHandle.Set();
                    log.Error("Exception creating connection", e);
                }

                // Waits up to 60000 ms for the connection to be established; if it is not, the IO
                // is closed so a stalled attempt does not hold the loop.
                if (!CommunicationUtilities.WaitOne(OpenWaitHandle, 60000))
                {
                    //Timeout.
                    ((ICommunicationClientControl)this).closeConnection();
                }

                //now wait for client closed, so can reattempt connection
                while (!CommunicationUtilities.WaitOne(CloseWaitHandle, 600000))
                {
                    //infinite wait, until close says other wise.
                }

                //try again (reconnect)
            } while (!closed);

            // Runs on the monitor thread after the loop ends: with Closed after Close, or Error
            // after a non-retryable failure.
            stateTracker.notifyClosing(status);
        }

        /// <summary>
        /// Returns false whatever protocol the hostport names, so MonitorConn stops after any of
        /// the three connection errors it checks.
        /// </summary>
        private bool hostAllowsRetry()
        {
            String hostPort = mapArgs.GetString("hostport", "local://");

            int colon = hostPort.IndexOf(':');
            if (colon < 0)
            {
                return false;
            }
            String proto = hostPort.Substring(0, colon + 1);
            switch (proto)
            {
                case "local:":
                case "tcp:":
                case "pipe:":
                default:
                    break;
            }

            return false;
        }

        internal void ForwardRawMessage(RawMessage msg)
        {
            // Messages are dropped silently while no connection is up.
            if (!ioConnected)
            {
                return;
            }

            try
            {
                string remoteId = stateTracker.GetRemoteId();
                // A destination equal to the remote alias or to the connected peer's id is cleared
                // to empty before packing; for example, a message addressed to the peer's own id
                // goes out with an empty destination.
                if (CommunicationManager.RemoteNodeAlias.Equals(msg.DestinationNode) || (remoteId != null && remoteId.Equals(msg.DestinationNode)))
                {
                    msg.DestinationNode = string.Empty;
                }

                ArgMap packedMap = msg.ToRemoteArgMap(commMgr.LocalNodeId, remoteId);

                ((ICommunicationClientControl)this).send(packedMap);
            }
            catch (Exception e)
            {
                // Any failure, including one from packing or sending, is rethrown as a
                // MessageException with ServiceHandlerException, and the original exception text
                // goes into its message.
                throw new MessageException(string.Format(CultureInfo.InvariantCulture, "Exception sending message {0}", new object[] { e }),
                    MessageErrorCode.ServiceHandlerException);
            }
        }

        public void Close()
        {
            log.Warn("Stopping due to close");
            // Set before the IO is closed, so the monitor loop, woken by the disconnect, sees
            // closed and stops instead of reconnecting.
            closed = true;
            ((ICommunicationClientControl)this).closeConnection();
        }

        void ICommunicationClientControl.send(ArgMap message)
        {
            ICommunicationIO io = commIo;
            // commIo is read once into a local; the message is dropped if the connection is down
            // or the IO has already been cleared.
            if (!ioConnected || io == null)
            {
                return;
            }
            io.SendMessage(message);
        }

        void ICommunicationClientControl.onStatus(ConnectionStateTracker.StatusEnum status, ArgMap connInfo)
        {
            log.Debug("Status=" + status.ToString());
            // Tracker statuses map onto the notifier. Connected passes connInfo on, AuthError
            // reports AuthenticationFailed, and both Closed and Error report
            // DisconnectError.Closed; any other status is ignored.
            switch (status)
            {
                case ConnectionStateTracker.StatusEnum.Connected:
                    {
                        clientNotifier?.OnConnected(connInfo);
                        break;
                    }
                case ConnectionStateTracker.StatusEnum.Disconnected:
                    {
                        clientNotifier?.OnDisconnected(DisconnectError.Disconnected, "Disconnected");
                        break;
                    }
                case ConnectionStateTracker.StatusEnum.AuthError:
                    {
                        clientNotifier?.OnDisconnected(DisconnectError.AuthenticationFailed, "Authentication failure");
                        break;
                    }
                case ConnectionStateTracker.StatusEnum.Closed:
                case ConnectionStateTracker.StatusEnum.Error:
                    {
                        clientNotifier?.OnDisconnected(DisconnectError.Closed, "Closed");
                        break;
                    }
            }
        }
    }
}
