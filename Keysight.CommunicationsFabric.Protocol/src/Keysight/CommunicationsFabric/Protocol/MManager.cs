/*
 * Runs one node's link manager. StartServer stores the server and client settings and replaces any
 * earlier remote link with one that refuses links. It then creates a ServerManager and starts its
 * listeners, and either marks the node as server-only or queues LinkToMLink on a pool thread to
 * build a CommunicationClientMonitor. That monitor calls back through the
 * ICommunicationClientMonitorNotifier members to get a transport and to report connects and
 * disconnects, and every status change passes through SetMLinkLinkStatus, which raises
 * LinkStatusEvent and publishes a status topic. Requests on the link services are forwarded to the
 * remote node or answered here. mManager requests run on a task worker, where they register
 * services with the directory agent, report properties, or receive files into a downloads folder
 * and move them to an apps folder once complete.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>MManager manages the mLink connection.</summary>
    /// <remarks>
    /// Transport connection to mLink will be attempted when either RemoteConnection.Establish() is called
    /// by the application, or StartServer() (with mLinkHostPort argument) is called by the application.
    /// </remarks>
    internal class MManager : ICommunicationClientMonitorNotifier, IDisposable
    {
        #region Member constants

        /// <summary>
        /// Relative paths, resolved against the process's current directory by GetPathInFolder; a
        /// finished download moves from DownloadsDir to AppsDir under the same name.
        /// </summary>
        private const string AppsDir = "./apps/";
        private const string DownloadsDir = "./downloads/";

        /// <summary>
        /// PublishMManagerStatus appends the local node id to this prefix, so each node publishes
        /// its status on a topic of its own.
        /// </summary>
        internal const string MMgrStatusPrefix = "<mMgrStatus>";

        #endregion Member constants

        #region Member variables

    [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields",
        Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
        private readonly Logger m_log = LogManager.GetLogger("MManager");

        /// <summary>
        /// The object passed to the constructor, kept as the context interface and cast back to
        /// ICommunicationManager wherever services are added or calls are made.
        /// </summary>
        private readonly ICommunicationContext m_communicationManager;
        /// <summary>
        /// Source of every registration list used here and of the change events handled by
        /// HandleTablesSent.
        /// </summary>
        private readonly DirectoryAgent m_tableUpdateManager;
        /// <summary>
        /// Guards m_mLinkStatus and m_isClientLinkingInProgress, so that ConnectToLink can test and
        /// claim the linking flag in one step.
        /// </summary>
        private readonly object m_statusLock = new object();
        private readonly string m_mMgrListTopicName;

        /// <summary>
        /// Runs queued mManager service requests away from the thread that delivered them; see
        /// MManagerNoWaitServiceHandler.
        /// </summary>
        private readonly TaskWorker m_taskWorker = new TaskWorker("mManager");

        private readonly ArgMap m_mManagerServiceConfig = new ArgMap();
        /// <summary>
        /// True when no client configuration was given. In that mode the link services are answered
        /// here instead of being forwarded to the remote node.
        /// </summary>
        private bool m_mLinkServerMode = true;
        private ArgMap m_svrConfig;
        private ArgMap m_clientConfig;
        /// <summary>
        /// Set by ConnectToLink to stop a second concurrent attempt. It is cleared when
        /// SetMLinkLinkStatus reaches Frozen or a later status, when LinkToMLink finds no server
        /// manager, or when a new client start begins.
        /// </summary>
        private bool m_isClientLinkingInProgress = false;
        private LinkStatus m_mLinkStatus;
        private CommunicationClientMonitor m_mLinkClientMon = null;
        /// <summary>
        /// Manual-reset event that WaitForLink blocks on. It is set on connect, on failure to build
        /// the monitor, on close, or at once in server-only mode, and nothing resets it.
        /// </summary>
        private EventWaitHandle m_mLinkReady = new EventWaitHandle(false, EventResetMode.ManualReset);
        private int m_linkToServerPort = 0;
        private ServerManager m_svrManager = null;
        /// <summary>
        /// Number of RegisterServiceTx calls in progress. The registration list is republished only
        /// when the last of them finishes.
        /// </summary>
        private long m_callCount = 0;

        /// <summary>
        /// Set when a peer asks the link service for mManagerList. From then on, every directory
        /// change publishes the list on the "&lt;mLink Registration&gt;" topic. Nothing
        /// clears it.
        /// </summary>
        private bool m_publishingMManagerListRequested;
        /// <summary>
        /// Set when a GetMMgrListTopic property is requested. From then on, directory changes
        /// publish the list on m_mMgrListTopicName, and nothing clears it.
        /// </summary>
        private bool m_publishingMLinkServiceMListRequested;

        /// <summary>
        /// Backing delegate for LinkStatusEvent, changed only by the lock-free add and remove
        /// accessors.
        /// </summary>
        private EventHandler<LinkStatusEventArgs> m_linkStatusEvent = null;
        private ServiceRequestHandler m_mManagerServiceHandler = null;

        #endregion Member variables

        #region Construction

        /// <summary>
        /// Uses the process-wide CommunicationManager instance.
        /// </summary>
        internal MManager()
            : this(CommunicationManager.Instance)
        {
        }

        /// <summary>
        /// Initializes a new instance of the MManager class.
        /// </summary>
        public MManager(ICommunicationManager communicationManager)
        {
            // The cast requires the manager to also implement ICommunicationContext; if it does
            // not, an InvalidCastException is thrown here.
            m_communicationManager = (ICommunicationContext)communicationManager;
            m_tableUpdateManager = m_communicationManager.GetDirectoryAgent();

            // Unique per node; for example, node id N1 gives the topic "<mMgrList-N1>".
            m_mMgrListTopicName = "<mMgrList-" + communicationManager.LocalNodeId + ">";

            // Add MManager services
            string hostName = CommunicationUtilities.GetHostName();
            m_mManagerServiceConfig["desc"] = "mManager on " + hostName;
            m_mManagerServiceConfig["id"] = communicationManager.LocalNodeId;
            // Follows the //node/i/service form, so node N1 gets "//N1/i/mManager".
            m_mManagerServiceConfig["path"] = "//" + communicationManager.LocalNodeId + "/i/mManager";
            m_mManagerServiceConfig["hostName"] = hostName;
            m_mManagerServiceConfig["host"] = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", CommunicationUtilities.GetLocalIPAddress(), m_linkToServerPort);

            // MManager mLink service handler
            var mLinkMManagerSvcConfig = new ArgMap(m_mManagerServiceConfig) { { "dontRegister", true } };
            m_communicationManager.AddService("<mLink>", MLinkMManagerServiceHandler, mLinkMManagerSvcConfig);

            // MManager mLink service handler for legacy MLink activity so
            // the API could remain the same by retricting the service list
            // to just the mManager service handler.
            m_communicationManager.AddService("mLink", MLinkMManagerServiceHandler, mLinkMManagerSvcConfig);

            // MManager service handler
            m_communicationManager.AddService("mManager", MManagerNoWaitServiceHandler, m_mManagerServiceConfig);

            // Every directory table change calls HandleTablesSent, which publishes nothing until
            // one of the publish flags is set.
            m_tableUpdateManager.AddChangedHandler(HandleTablesSent);
        }

        #endregion // Construction

        #region Member Properties

        internal event EventHandler<LinkStatusEventArgs> LinkStatusEvent
        {
            add
            {
                EventHandler<LinkStatusEventArgs> handler = m_linkStatusEvent;
                EventHandler<LinkStatusEventArgs> assumed;
                do
                {
                    // Lock-free add: combine with the delegate read last time, then install the
                    // result only if the field still holds that same delegate.
                    assumed = handler;
                    var combined = (EventHandler<LinkStatusEventArgs>)Delegate.Combine(assumed, value);
                    // CompareExchange returns the value it found. If another thread changed the
                    // field in between, that value differs from assumed, and the loop retries with
                    // it so neither subscriber is lost.
                    handler = Interlocked.CompareExchange(ref m_linkStatusEvent, combined, assumed);
                }
                while (handler != assumed);
            }

            remove
            {
                EventHandler<LinkStatusEventArgs> handler = m_linkStatusEvent;
                EventHandler<LinkStatusEventArgs> assumed;
                do
                {
                    assumed = handler;
                    // Same retry loop as add. Removing a handler that was never subscribed leaves
                    // the delegate unchanged, and the loop ends after one pass.
                    var removed = (EventHandler<LinkStatusEventArgs>)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref m_linkStatusEvent, removed, assumed);
                }
                while (handler != assumed);
            }
        }

        internal ServiceRequestHandler MManagerServiceHandler
        {
            get { return m_mManagerServiceHandler; }
            set { m_mManagerServiceHandler = value; }
        }

        internal bool IsMLinkConnected
        {
            get
            {
                // Reads under the same lock that SetMLinkLinkStatus writes under.
                lock (m_statusLock)
                {
                    return m_mLinkStatus == LinkStatus.Connected;
                }
            }
        }

        #endregion // Member Properties

        #region Public Methods

        /// <summary>
        /// The single place where link status changes. It stores the status under the lock, ends
        /// the linking attempt once the status reaches Frozen or later, then raises LinkStatusEvent
        /// and publishes the status outside the lock.
        /// </summary>
        private void SetMLinkLinkStatus(LinkStatus status)
        {
            lock (m_statusLock)
            {
                m_mLinkStatus = status;
                // Relies on the order of the LinkStatus values. Values from Frozen onward free the
                // flag so ConnectToLink can start again, while Connecting leaves the current
                // attempt claimed.
                if (m_mLinkStatus >= LinkStatus.Frozen)
                {
                    m_isClientLinkingInProgress = false;
                }
            }

            if (m_linkStatusEvent != null)
            {
                var evArgs = new LinkStatusEventArgs(m_mLinkStatus);
                // Handlers run on whichever thread reported the change, such as the pool thread
                // running LinkToMLink or the caller of a notifier callback.
                m_linkStatusEvent(this, evArgs);
            }

            // Publish mMgrStatus
            PublishMManagerStatus(status);
        }

        private void PublishMManagerStatus(LinkStatus status)
        {
            // The payload carries the status name and the library version, and the topic is the
            // prefix plus the local node id.
            string statusTopic = MMgrStatusPrefix + m_communicationManager.LocalNodeId;
            m_communicationManager.Publish(statusTopic, new ArgMap
            {
                { "status", status.ToString() },
                { "version", CommunicationManager.Instance.Version }
            });
        }

        /// <summary>
        /// Starts communications server using given server port and allowed authentication
        /// and security types. Allowed authentication and security types are specified in
        /// <c>WebForm</c> connection string.
        /// </summary>
        /// <param name="name">Server name.</param>
        /// <param name="port">Server port.</param>
        public void StartServer(string name, int port)
        {
            // A null link target means server-only mode.
            StartServer(name, port, null);
        }

        /// <summary>
        /// Starts communications server and client using server and client port and allowed authentication
        /// and security types. Allowed authentication and security types are specified in
        /// <c>WebForm</c> connection string.
        /// </summary>
        /// <param name="name">Server name.</param>
        /// <param name="port">Server port.</param>
        /// <param name="optLinkWebHost">Format "MLINK_IP_ADDRESS:MLINK_PORT_NUM" or "WEB_URL" to connect to mLink, or null to not automatically link to configured mLinks</param>
        public void StartServer(string name, int port, string optLinkWebHost)
        {
            // Reuses the map from an earlier start, so any allowedSecTypes or allowedAuthType
            // stored there carries over; otherwise the default strings below are used as they are.
            if (m_svrConfig == null)
            {
                m_svrConfig = new ArgMap();
            }

            string allowedSecTypes = m_svrConfig.GetString("allowedSecTypes", "sl@");
            string allowedAuthType = m_svrConfig.GetString("allowedAuthType", "@s");
            var listenerConfig = new ArgMap
            {
                { "listenerType", typeof(TcpSocketListener) },
                { "svrPort", port },
                { "allowedSecTypes", allowedSecTypes },
                { "allowedAuthType", allowedAuthType }
            };

            // Need to so the mLink service handler knows port for dummy mManager entry
            m_linkToServerPort = port;
            // Tell listener to only accept connections that are secure link
            m_svrConfig["svrListenerList"] =
                new List<ArgMap>() { listenerConfig };

            // Stays null, which means server-only, when the target is null or the "/dontlink/"
            // marker.
            ArgMap mLinkRemoteConnectionConfig = null;
            if (optLinkWebHost != null && !"/dontlink/".Equals(optLinkWebHost))
            {
                mLinkRemoteConnectionConfig = new ArgMap();
                if (optLinkWebHost.StartsWith("http:", StringComparison.Ordinal) || optLinkWebHost.StartsWith("https:", StringComparison.Ordinal))
                {
                    mLinkRemoteConnectionConfig["kfJsonSvrUrl"] = optLinkWebHost;
                }
                else
                {
                    mLinkRemoteConnectionConfig["hostport"] = optLinkWebHost;
                }
            }

            // The explicit-config overload does the work; m_svrConfig now carries the listener
            // list built above.
            StartServer(name, m_svrConfig, mLinkRemoteConnectionConfig);
        }

        /// <summary>
        /// Starts communications server using given server port and allowed authentication
        /// and security types. Allowed authentication and security types are specified in
        /// <c>WebForm</c> connection string.
        /// </summary>
        /// <param name="name">Server name.</param>
        /// <param name="serverConfig">The server options.</param>
        public void StartServer(string name, ArgMap serverConfig)
        {
            // A null client config means server-only mode.
            StartServer(name, serverConfig, null);
        }

        /// <summary>
        /// Starts communications server using given server port and allowed authentication
        /// and security types. Allowed authentication and security types are specified in
        /// <c>WebForm</c> connection string.
        /// </summary>
        /// <param name="name">Server name.</param>
        /// <param name="serverConfig">The server options.</param>
        /// <param name="clientConfig">The remote connection options for connecting to mLink.</param>
        public void StartServer(string name, ArgMap serverConfig, ArgMap clientConfig)
        {
            // Both maps are kept by reference. Later edits, such as GetCommunicationIO writing
            // back a resolved hostport, therefore land in the caller's map.
            m_svrConfig = serverConfig;
            m_clientConfig = clientConfig;

            // Break a prior remote connection
            RemoteConnection.Close();

            // Refuse any remote link to us by default -
            // the user must affirmatively contact an mLink first.
            RemoteConnection.Establish("/dontlink/");

            // Create a server manager
            m_svrManager = new ServerManager((ManagerConnection)m_communicationManager, m_svrConfig);

            // Check if we are in server only mode
            if (m_clientConfig == null)
            {
                // Server-only mode: any WaitForLink caller is released at once, and the status is
                // reported as Closed.
                m_clientConfig = null;
                m_mLinkServerMode = true;
                m_mLinkReady.Set();
                SetMLinkLinkStatus(LinkStatus.Closed);
            }
            else
            {
                // Clearing the flag keeps an attempt left over from an earlier start from making
                // ConnectToLink return without doing anything.
                m_mLinkServerMode = false;
                m_isClientLinkingInProgress = false;
                // m_svrManager is already assigned at this point, and LinkToMLink checks it on the
                // pool thread before linking.
                ConnectToLink();
            }

            // Subscribing before StartListeners means a Started event raised during that call
            // still reaches OnServerManagerReady.
            m_svrManager.Started += OnServerManagerReady;

            // Server manager will invoke OnServerManagerReady
            m_svrManager.StartListeners();
        }

        /// <summary>
        /// Returns at once if an attempt is already claimed. Otherwise it claims the flag under the
        /// lock, reports Connecting, and hands LinkToMLink to a pool thread, so the caller never
        /// waits for the connection.
        /// </summary>
        internal void ConnectToLink()
        {
            lock (m_statusLock)
            {
                if (m_isClientLinkingInProgress)
                {
                    return;
                }

                m_isClientLinkingInProgress = true;
            }

            SetMLinkLinkStatus(LinkStatus.Connecting);
            // Do a LinkToMLink thread to connect/reconnect to mLink
            MThreadPool.QueueUserWorkItem(LinkToMLink);
        }

        /// <summary>
        /// Waits up to 10000 ms (10 s) for m_mLinkReady and throws TimeoutException if it is still
        /// unset. Once the event has been set, calls return immediately.
        /// </summary>
        internal void WaitForLink()
        {
            // check if we need to wait for the link to mLink to connect
            if (!m_mLinkReady.WaitOne(10000))
            {
                throw new TimeoutException("Timeout waiting for mLink connection");
            }
        }

        /// <summary>
        /// Stops serving.
        /// </summary>
        /// <remarks>
        /// Freezes communication manager, blocking all incoming and outgoing messages, and
        /// stops listening for new client connections.
        /// </remarks>
        public void StopServer()
        {
            // Stop RemoteConnection
            CloseLink();
            // The link is closed first, so Closed is reported while the server still exists.
            // Clearing the field makes a second call skip the disposal.
            if (m_svrManager != null)
            {
                m_log.Info("Stopping CommServerManager");
                m_svrManager.Dispose();
                m_svrManager = null;
            }
        }

        /// <summary>
        /// Does nothing when there is no monitor. Otherwise it closes the monitor, releases
        /// WaitForLink callers and reports Closed.
        /// </summary>
        internal void CloseLink()
        {
            if (m_mLinkClientMon != null)
            {
                m_mLinkClientMon.Close();
                m_mLinkReady.Set();
                m_mLinkClientMon = null;
                m_log.Warn("mLink connection closed");
                SetMLinkLinkStatus(LinkStatus.Closed);
            }
        }

        /// <summary>
        /// Runs on a pool thread queued by ConnectToLink. Success is not reported here; later
        /// status changes arrive through the notifier callbacks of the monitor, which is given this
        /// object.
        /// </summary>
        private void LinkToMLink()
        {
            // Make sure server is started first
            if (m_svrManager == null)
            {
                // Without a server manager the claim is dropped, so a later ConnectToLink can try
                // again.
                m_isClientLinkingInProgress = false;
                return;
            }

            if (m_clientConfig == null)
            {
                // No mLink info so start as server only
                m_log.Warn("Unable to connect to mLink");
                // Error status is reported, but the ready event is not set on this path.
                SetMLinkLinkStatus(LinkStatus.Error);
            }
            else
            {
                try
                {
                    m_mLinkClientMon = new CommunicationClientMonitor(m_communicationManager, m_clientConfig, this);
                }
                catch (Exception ex)
                {
                    // A failure to build the monitor releases waiters, so WaitForLink returns
                    // instead of timing out.
                    m_mLinkClientMon = null;
                    SetMLinkLinkStatus(LinkStatus.Error);
                    m_log.Warn("Exception connecting to mLink: " + ex.Message);
                    m_mLinkReady.Set();
                }
            }
        }

        ICommunicationIO ICommunicationClientMonitorNotifier.GetCommunicationIO(ArgMap ioParameters)
        {
            // Called by the client monitor when it needs a transport; the result is null when no
            // link host can be worked out.
            return GetCommunicationIO(ioParameters);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected ICommunicationIO GetCommunicationIO(ArgMap ioParameters)
        {
            // A web-service URL, when configured, is queried first, and the mLinkServer it
            // advertises replaces the configured hostport.
            var kfJsonSvrUrl = m_clientConfig.GetString("kfJsonSvrUrl");
            string linkHostPort = m_clientConfig.GetString("hostport");

            ArgMap liveMLinkConnInfo = null;
            if (kfJsonSvrUrl != null)
            {
                // Repeats until a host is known or the service answers. A failed lookup is retried
                // with the same path and query on a fixed fallback host, and a failure there either
                // throws on bad credentials or returns null.
                do
                {
                    bool credentialError = false;
                    try
                    {
                        liveMLinkConnInfo = CommunicationUtilities.FetchWebLinkInfo(kfJsonSvrUrl);
                    }
                    catch (KfJsonException kfe)
                    {
                        // Only the authentication flag is kept; any other lookup error is treated
                        // like an empty reply.
                        credentialError = kfe.IsAuthenticationFailure;
                        liveMLinkConnInfo = null;
                    }

                    if (liveMLinkConnInfo == null)
                    {
                        // SUN SPOT PRODUCTION WEBSITE workaround
                        if (kfJsonSvrUrl.StartsWith("http://mobile.linkservice.example", StringComparison.Ordinal))
                        {
                            if (credentialError)
                            {
                                throw new CommunicationIOException(DisconnectError.AuthenticationFailed, null);
                            }

                            // SKIP MODE
                            return null;
                        }

                        // Keeps only the path and query; for example, a URL ending in /link?id=5
                        // is retried as the fallback host followed by /link?id=5.
                        var uri = new Uri(kfJsonSvrUrl);
                        kfJsonSvrUrl = "http://mobile.linkservice.example" + uri.PathAndQuery;
                    }
                    else
                    {
                        // Records the URL that answered and the host it advertised in the client
                        // config, which StartServer received from its caller.
                        m_clientConfig["kfJsonSvrUrl"] = kfJsonSvrUrl;
                        linkHostPort = liveMLinkConnInfo.GetString("mLinkServer", linkHostPort);
                        m_clientConfig["hostport"] = linkHostPort;
                    }
                }
                while (linkHostPort == null && liveMLinkConnInfo == null);
            }

            // Reached when no hostport is configured and the service, if any, advertised none.
            if (linkHostPort == null)
            {
                m_log.Error("Invalid configuration, no linkHostPort or kfJsonSvr specified in linkConfig");
                return null;
            }

            // if websockets, try and create a socket termination object for websockets. 
            // if it doesn't work, revert to tcp/ip.
            ICommunicationIO mLinkSocket = null;
            // A ws: or wss: target tries a WebSocket transport found by type name through
            // reflection. If that type cannot be found or created, the TCP transport below is used
            // instead.
            if (linkHostPort.StartsWith("ws:", StringComparison.Ordinal) || linkHostPort.StartsWith("wss:", StringComparison.Ordinal))
            {
                var websocketSocketTypeName = "Keysight.CommunicationsFabric.Protocol.CommIoClientWebSocket";
                try
                {
                    // With throwOnError false, GetType returns null instead of throwing when the
                    // type cannot be loaded.
                    var csocketType = System.Type.GetType(websocketSocketTypeName, false);
                    if (csocketType != null)
                    {
                        mLinkSocket = (ICommunicationIO)Activator.CreateInstance(csocketType);
                    }
                }
                catch (Exception e)
                {
                    m_log.Error("Unable to create WebSocket transport", e);
                }
            }

            if (mLinkSocket == null)
            {
                // Set up for tcp/ip
                mLinkSocket = new CommunicationIOTcpSocket();
            }

            // Set up advertised SSL values first
            if (liveMLinkConnInfo != null)
            {
                // Credentials come only from the web-service reply. With a plain hostport config,
                // ioParameters keep whatever the monitor passed in.
                ioParameters["user"] = liveMLinkConnInfo.GetString("logintoken");
                ioParameters["logintoken"] = liveMLinkConnInfo.GetString("logintoken");
                ioParameters["saltedPw"] = liveMLinkConnInfo.GetString("saltedPw");
                // Attempt to update with detected
                ioParameters["hostport"] = liveMLinkConnInfo.GetString("mLinkServer", linkHostPort);
                // Fixed authentication and security type strings, passed on as they are.
                ioParameters["authType"] = "s";
                ioParameters["securityType"] = "s";
            }

            // Override with config values
            ioParameters["hostport"] = linkHostPort;

            // Wrap the communcation
            mLinkSocket = new CommunicationIOAuthenticator(true, mLinkSocket);

            // Whichever transport was chosen is wrapped in CommunicationIOAuthenticator before
            // being returned.
            return mLinkSocket;
        }

        void ICommunicationClientMonitorNotifier.OnConnected(ArgMap connInfo)
        {
            OnConnected(connInfo);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void OnConnected(ArgMap connInfo)
        {
            m_log.Info("Connected to mLink: " + m_clientConfig.GetString("mLinkServer"));
            // Setting the ready event first releases WaitForLink callers; the status then moves to
            // Connected and is published.
            m_mLinkReady.Set();
            SetMLinkLinkStatus(LinkStatus.Connected);
        }

        void ICommunicationClientMonitorNotifier.OnDisconnected(DisconnectError errCode, string error)
        {
            OnDisconnected(errCode, error);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void OnDisconnected(DisconnectError errorCode, string errorMessage)
        {
            // Maps monitor errors to status: AuthenticationFailed gives AuthenticationError, a
            // plain Disconnected gives Connecting, and every other code gives Closed.
            switch (errorCode)
            {
                case DisconnectError.AuthenticationFailed:
                    SetMLinkLinkStatus(LinkStatus.AuthenticationError);
                    return;
                case DisconnectError.Disconnected:
                    SetMLinkLinkStatus(LinkStatus.Connecting);
                    return;
                default:
                    break;
            }

            SetMLinkLinkStatus(LinkStatus.Closed);
        }

        #endregion Public Methods

        #region MManager related Services Handlers

        // MManager services for mLink
        private void MLinkMManagerServiceHandler(ServiceParameters parameters)
        {
            // Client mode forwards every link-service request unchanged to the remote node and
            // passes its answer or error back through the caller's callback. Only in server mode
            // are requests answered below.
            if (!m_mLinkServerMode)
            {
                var linkResultResponseCallback = new NoWaitResultCallback(parameters.ResponseCallback);
                m_communicationManager.Call(
                    m_communicationManager.RemoteNode,
                    "<mLink>",
                    parameters.OperationId,
                    parameters.Payload,
                    new CallSuccessCallback(response => linkResultResponseCallback(response, null)),
                    new CallErrorCallback(error => linkResultResponseCallback(null, error)));
                return;
            }

            ArgMap result = new ArgMap();
            switch (parameters.OperationId)
            {
                case "GetProperties":
                    // Only "mManagerList" is recognised and other names are skipped, so a list of
                    // ["x"] gets an empty map back.
                    var propsList = new ArgList(parameters.Payload.GetArgList("list"));
                    foreach (string prop in propsList)
                    {
                        if ("mManagerList".Equals(prop))
                        {
                            ArgList mMgrList = m_tableUpdateManager.GetAllRegistrationList();
                            result["mManagerList"] = mMgrList;
                            // From now on, directory changes are also published on the link
                            // registration topic.
                            m_publishingMManagerListRequested = true;
                        }
                    }
                    break;
                // In server mode, Register and DeRegister are accepted with an empty reply and
                // change nothing.
                case "Register":
                    result = new ArgMap();
                    break;
                case "DeRegister":
                    result = new ArgMap();
                    break;
                case "<echo>":
                    // Echo returns the request payload as is.
                    result = parameters.Payload;
                    break;
                default:
                    // Thrown to whoever invoked the handler; it is not sent through
                    // ResponseCallback.
                    throw new ArgumentException("Unknown opId for mManager's mLink service: " + parameters.OperationId);
            }

            parameters.ResponseCallback(result, null);
        }

        /// <summary>
        /// MManager service handler; work is queued to the task worker.
        /// </summary>
        private void MManagerNoWaitServiceHandler(ServiceParameters parameters)
        {
            // Returns at once. The request runs later on m_taskWorker, so registration or file
            // work does not hold the delivering thread.
            m_taskWorker.AddWork(
                () =>
                {
                    ProcessMManagerService(parameters);
                });
        }

        /// <summary>
        /// An installed MManagerServiceHandler sees each request first and returns true to answer
        /// it itself; an exception from it is sent to the caller and counts as handled. Otherwise
        /// the built-in operations run, and any exception they throw comes back as an error string.
        /// </summary>
        private void ProcessMManagerService(ServiceParameters parameters)
        {
            m_log.Warn("Service opId: " + parameters.OperationId);
            if (MManagerServiceHandler != null)
            {
                bool handled;
                try
                {
                    handled = MManagerServiceHandler(parameters);
                }
                catch (Exception ex)
                {
                    parameters.ResponseCallback(null, "Exception in MManagerServiceHandler processing " + parameters.ServiceName + "." + parameters.OperationId + ": " + ex);
                    handled = true;
                }

                if (handled)
                {
                    return;
                }
            }

            try
            {
                switch (parameters.OperationId)
                {
                    case "GetProperties":
                        GetMManagerProperties(parameters);
                        break;
                    case "Register":
                        RegisterServiceTx(parameters, true);
                        break;
                    case "DeRegister":
                        RegisterServiceTx(parameters, false);
                        break;
                    case "download":
                        DownloadApp(parameters);
                        break;
                    case "pubStatus":
                        // Republishes the current status without changing it and replies with an
                        // empty success.
                        PublishMManagerStatus(m_mLinkStatus);
                        parameters.ResponseCallback(null, null);
                        break;
                    case "<echo>":
                        parameters.ResponseCallback(parameters.Payload, null);
                        break;
                    default:
                        parameters.ResponseCallback(null, "Unknown opId for mManager's mManager service: " + parameters.OperationId);
                        break;
                }
            }
            catch (Exception ex)
            {
                parameters.ResponseCallback(null, "Exception processing " + parameters.ServiceName + "." + parameters.OperationId + ": " + ex);
            }
        }

        /// <summary>
        /// The download app.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        private static void DownloadApp(ServiceParameters parameters)
        {
            // grab the name
            string filename = (string)parameters.Payload["filename"];
            // The reply carrying the file name is sent as soon as receiving starts. The move into
            // the apps folder happens later, in CompleteDownload.
            var result = new ArgMap();
            var ft = new FileTransfer();

            // write out our flile
            string path = GetPathInFolder(DownloadsDir, filename);

            // An earlier download of the same name is removed first, because OpenWrite does not
            // truncate an existing file and old bytes could otherwise remain past the new data.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // The stream is handed to FileTransfer, which writes the received data into it.
            Stream output = File.OpenWrite(path);

            // twap our transfer complete to our local function.
            ft.OnTransferProgress += (_, args) => { CompleteDownload(filename, args); };

            // receive file
            ft.StartReceiving(parameters.Payload["ft"], output);

            // everything went as expected, send it back out.
            result["filename"] = filename;

            // both worked, so return one file id.
            parameters.ResponseCallback(result, null);
        }

        /// <summary>
        /// The complete download.
        /// </summary>
        /// <param name="appName">
        /// The file name.
        /// </param>
        /// <param name="evt">
        /// The event.
        /// </param>
        private static void CompleteDownload(string appName, TransferProgressEventArgs evt)
        {
            // just return if is a failure
            if (evt.Failed)
            {
                // A failed transfer leaves its partial file in the downloads folder.
                return;
            }

            // we should only worry about is if is complete.
            if (evt.IsComplete)
            {
                // Only a completed transfer moves the file from the downloads folder to the apps
                // folder under the same name, replacing an earlier version there.
                string appPath = GetPathInFolder(AppsDir, appName);
                if (File.Exists(appPath))
                {
                    File.Delete(appPath);
                }

                File.Move(GetPathInFolder(DownloadsDir, appName), appPath);
            }
        }

        /// <summary>
        /// Resolves fileName under folder and rejects any name that leaves it or names the folder
        /// itself. With "./downloads/", "a.zip" is accepted, while "../x", an absolute path
        /// elsewhere, or an empty name throws ArgumentException.
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            string basePath = Path.GetFullPath(folder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // basePath keeps the trailing separator from the folder constants, so the prefix test
            // cannot match a sibling folder such as downloads2.
            if (fullPath.Length <= basePath.Length || !fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new ArgumentException("Invalid file name: " + fileName);
            }

            return fullPath;
        }

        /// <summary>
        /// Turns the payload, a map from service type to a list of service maps, into one
        /// directory-agent Register call. Each service becomes an entry keyed hostId|add|name or
        /// hostId|remove|name; for example, host N2 and service svc1 give "N2|add|svc1".
        /// </summary>
        private void RegisterServiceTx(ServiceParameters parameters, bool isRegister)
        {
            string action = isRegister ? "add" : "remove";
            // Counts overlapping registrations; the finally block publishes only when the count
            // drops back to zero.
            Interlocked.Increment(ref m_callCount);
            try
            {
                // Build registry
                var registerParams = new ArgMap();
                var registrations = new ArgMap();
                registerParams["hostIdMap"] = registrations;
                foreach (string svcType in parameters.Payload.Keys)
                {
                    var svcList = (IList)parameters.Payload[svcType];
                    for (int i = 0; i < svcList.Count; i++)
                    {
                        // A copy, so the hostId, svcType and parentId added below do not change
                        // the caller's map.
                        var svcParams = new ArgMap(svcList[i] as ArgMap);
                        string svcName = svcParams.GetString("name");
                        string targetHostId = svcParams.GetString("hostId");
                        if (targetHostId == null)
                        {
                            // Without an explicit hostId, the host comes from the service path
                            // resolved against the local node id.
                            var destination = new Destination(svcParams.GetString("path"), m_communicationManager.LocalNodeId);
                            targetHostId = destination.DestinationNode;
                            svcParams["hostId"] = targetHostId;
                        }

                        svcParams["svcType"] = svcType;
                        svcParams["parentId"] = m_communicationManager.LocalNodeId;
                        // A second entry with the same host, action and name in one payload
                        // overwrites the first.
                        registrations[targetHostId + "|" + action + "|" + svcName] = svcParams;
                    }
                }

                m_communicationManager.CallWait(m_communicationManager.LocalNodeId, DirectoryAgent.AgentServiceName, DirectoryAgent.RegisterOperation, registerParams, 10000);
            }
            catch (Exception ex)
            {
                // Registration failures are only logged; the caller still gets the empty success
                // reply below.
                m_log.Error("Unable to register w/ DirAgent", ex);
            }
            finally
            {
                if (Interlocked.Decrement(ref m_callCount) == 0)
                {
                    // Nulls are passed because HandleTablesSent ignores both arguments.
                    HandleTablesSent(null, null);
                }
            }

            parameters.ResponseCallback(new ArgMap(), null);
        }

        /// <summary>
        /// Recognises mManagerList, GetId and GetMMgrListTopic and skips other names, so the result
        /// holds only entries it understood.
        /// </summary>
        private void GetMManagerProperties(ServiceParameters parameters)
        {
            ArgList propsList = parameters.Payload.GetArgList("list");
            ArgMap result = new ArgMap();
            foreach (string prop in propsList)
            {
                if ("mManagerList".Equals(prop))
                {
                    result["mManagerList"] = m_tableUpdateManager.GetAllRegistrationList();
                }
                else if ("GetId".Equals(prop))
                {
                    result["GetId"] = m_communicationManager.LocalNodeId;
                }
                else if ("GetMMgrListTopic".Equals(prop))
                {
                    result["GetMMgrListTopic"] = m_mMgrListTopicName;
                    // Asking for the topic name also turns on publishing to that topic.
                    m_publishingMLinkServiceMListRequested = true;
                }
            }

            parameters.ResponseCallback(result, null);
        }

        /// <summary>
        /// Runs on directory changes and after the last overlapping registration. It takes one
        /// snapshot of the list and publishes it to each topic whose flag is set, and does nothing
        /// before either flag is set.
        /// </summary>
        private void HandleTablesSent(object sender, DirectoryAgent.ChangeEventArgs e)
        {
            if (!m_publishingMManagerListRequested && !m_publishingMLinkServiceMListRequested)
            {
                return;
            }

            ArgList mMgrList = m_tableUpdateManager.GetAllRegistrationList();
            var update = new ArgMap { { "mManagerList", mMgrList } };
            if (m_publishingMLinkServiceMListRequested)
            {
                m_communicationManager.Publish(m_mMgrListTopicName, update);
            }

            if (m_publishingMManagerListRequested)
            {
                m_communicationManager.Publish("<mLink Registration>", update);
            }
        }

        #endregion // MManager related Services Handlers

        #region Implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void Dispose(bool disposing)
        {
            // Releases the ready event and the server manager; the link monitor is left as it is.
            if (disposing)
            {
                if (m_mLinkReady != null)
                {
                    m_mLinkReady.Close();
                    // Cleared so that a second Dispose does not close the event again.
                    m_mLinkReady = null;
                }

                if (m_svrManager != null)
                {
                    m_svrManager.Dispose();
                }
            }
        }

        #endregion //Implementation

        #region Helper methods for mLink

        /// <summary>
        /// Finds the local node's entry in the full directory list and returns the values of its
        /// "registrations|plugins" map, or an empty list when that map is absent. First() throws
        /// InvalidOperationException if the local node has no entry.
        /// </summary>
        internal ArgList GetRegistrations()
        {
            ArgList svcList = m_tableUpdateManager.GetAllRegistrationList();
            var svcInfo = (ArgMap)svcList.Where((obj, i) => ((ArgMap)obj).GetString("hostId") == m_communicationManager.LocalNodeId).First();

            ArgMap registrations = svcInfo.GetArgMap("registrations|plugins") ?? new ArgMap();

            List<ArgMap> result = registrations.Select(kvp => (ArgMap)kvp.Value).ToList();

            return new ArgList(result);
        }

        private void OnServerManagerReady(object sender, EventArgs e)
        {
            ((EventWaitHandle)m_svrConfig["readySvrEvent"])?.Set();
        }

        #endregion

        #region inner class

        /// <summary>
        /// Delegate for intercepting MManager service handler.
        /// </summary>
        /// <param name="parameters">Parameter map for handler. <see cref="ServiceParameters"/> for details.</param>
        /// <returns>True to stop further processing, false to pass to normal MManager service handling.</returns>
        internal delegate bool ServiceRequestHandler(ServiceParameters parameters);

        /// <summary>
        /// Event Args that holds the state of the ILink object that sent the event.
        /// </summary>
        internal class LinkStatusEventArgs : EventArgs
        {
            /// <summary>
            /// Fixed at construction, so a handler sees the status the event was raised with.
            /// </summary>
            private readonly LinkStatus m_status;
            /// <summary>
            /// Initializes a new instance of the LinkStatusEventArgs class.
            /// </summary>
            /// <param name="status">The state of the ILink object that sent the event.</param>
            internal LinkStatusEventArgs(LinkStatus status)
            {
                m_status = status;
            }

            internal LinkStatus CurrentStatus
            {
                get { return m_status; }
            }
        }

        #endregion // inner class
    }
}
