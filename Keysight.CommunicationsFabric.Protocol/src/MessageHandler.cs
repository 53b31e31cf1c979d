/*
 * Runs one side, server or client, of a link between two communication managers, sending through
 * an IMonitorHost and receiving through ProcessIncoming. Two MessageChannels, one for topics and
 * one for hosts, feed outgoing messages into Enqueue, and their change events wake the send loop.
 * The expected order is construction, then Start, which runs SendLoop on a pool thread, then
 * OpenSession; a client enables sending there, and a server only once the peer's first connect
 * message arrives. Every status change goes through the SetStatus state machine, with
 * ResetConnection undoing a live connection and Shutdown tearing the handler down for good.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

internal class MessageHandler : IDisposable
{
    private const string ForceCloseService = "forceClose";
    private const int EchoIntervalMs = 5000;
    private const string RemoteIdKey = "remoteId";
    /// <summary>
    /// Shared counter that gives each handler its instance id, starting at 0 for the first one
    /// created.
    /// </summary>
    private static int instanceCounter;
    private readonly Logger logger;
    private readonly bool isServer;
    private readonly object statusLock = new object();
    private readonly object queueLock = new object();
    private readonly Queue<RawMessage> sendQueue = new Queue<RawMessage>();
    private readonly string handlerName;
    private bool sendingEnabled;
    private ArgMap remoteInfo;
    private ManagerConnection manager;
    private ArgMap localInfo;
    /// <summary>
    /// Highest echo number the peer has answered; the echo timeout compares echoCounter against it.
    /// </summary>
    private long lastEchoReply = -1;
    private IMonitorHost host;
    private bool established;
    private bool closed;
    private StatusEnum status;
    private bool stopping;
    private MessageChannel topicChannel;
    private MessageChannel hostChannel;
    /// <summary>
    /// Number the next echo will carry; it goes up by one each time an echo is queued.
    /// </summary>
    private long echoCounter;
    /// <summary>
    /// Forces the next connect message even when neither channel has changes.
    /// </summary>
    private bool connectPending;
    /// <summary>
    /// Auto-reset, so each Set releases one wait of the send loop; Enqueue, Wake and channel
    /// changes set it.
    /// </summary>
    private EventWaitHandle wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
    private readonly int instanceId;
    private readonly string instanceIdText;

    internal MessageHandler(ManagerConnection connection, bool isServer, IMonitorHost host, Logger logger)
    {
        this.RemoteCmId = string.Empty;
        this.manager = connection;
        this.isServer = isServer;
        this.host = host;
        this.logger = logger;
        this.instanceId = instanceCounter++;
        this.instanceIdText = Convert.ToString(this.InstanceId, CultureInfo.InvariantCulture);
        // This name also tags messages this handler delivers, so Enqueue can skip them; a first
        // client gets "Client MH #0".
        this.handlerName = (isServer ? "Server" : "Client") + " MH #" + this.InstanceIdText;
        // Both channels hand their outgoing messages to Enqueue, so they share one send queue.
        this.topicChannel = new MessageChannel(this.handlerName, false, new CompletionCallback(this.Enqueue), connection);
        this.hostChannel = new MessageChannel(this.handlerName, true, new CompletionCallback(this.Enqueue), connection);
    }

    internal string RemoteCmId { get; private set; }

    internal int InstanceId
    {
        get
        {
            return this.instanceId;
        }
    }

    internal string InstanceIdText
    {
        get
        {
            return this.instanceIdText;
        }
    }

    internal string AppName { get; private set; }

    internal void Start()
    {
        // A closed handler cannot be restarted, because Shutdown has nulled its channels, host and
        // manager.
        if (this.closed)
        {
            throw new InvalidOperationException("Attempt to call Start on closed MessageHandler");
        }
        this.manager.AddSnapshotSources(new TopicSnapshot(this.hostChannel.TakeSnapshot), new TopicSnapshot(this.topicChannel.TakeSnapshot));
        this.topicChannel.ChangedHandler += new MessageChannel.ChannelHandler(this.Wake);
        this.hostChannel.ChangedHandler += new MessageChannel.ChannelHandler(this.Wake);
        // Reports the current status, which is Connecting for a new handler, with no remote info
        // yet.
        this.host.OnStatusChanged(this.status, null);
        this.sendQueue.Clear();
        // A counter of 0 and a last reply of -1 start the echo window one apart, the same spacing
        // that EnableSending sets.
        this.echoCounter = 0L;
        this.lastEchoReply = -1L;
        MThreadPool.QueueUserWorkItem(new Action(this.SendLoop), "MessageHandler Send " + (this.isServer ? "Server" : "Client") + " #" + this.InstanceIdText);
    }

    internal void Close(StatusEnum newStatus = StatusEnum.Closed)
    {
        // Goes through SetStatus, so from Connected this passes through Disconnected before
        // shutting down.
        this.SetStatus(newStatus);
    }

    private void Log(LogLevel level, string format, params object[] args)
    {
        StringBuilder text = new StringBuilder();
        text.Append("MH #" + this.InstanceIdText);
        text.Append(" [" + (this.AppName ?? "Unknown App") + "]: ");
        // Formats only when arguments are given, so a message with literal braces and no arguments
        // is logged unchanged; output looks like "MH #2 [Unknown App]: Closed".
        text.Append(args != null && args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, args) : format);
        this.logger.Log(level, text.ToString());
    }

    private void SetStatus(StatusEnum newStatus)
    {
        if (this.logger.IsDebugEnabled)
        {
            this.Log(LogLevel.Debug, "setStatus from " + this.status + " to " + newStatus, new object[0]);
        }
        // Loops because one request can take more than one step. For Connected to Closed, the
        // first pass sets Disconnected, resets the connection and notifies the host. The second
        // pass moves Disconnected to Closed and calls Shutdown, which notifies the host itself and
        // nulls it, so the notify below is skipped; the third pass sees Closed and stops.
        while (true)
        {
            lock (this.statusLock)
            {
                if (this.status == newStatus)
                {
                    break;
                }
                switch (this.status)
                {
                    case StatusEnum.Connecting:
                        switch (newStatus)
                        {
                            case StatusEnum.Connected:
                                this.status = StatusEnum.Connected;
                                break;
                            // Going from Connecting to Disconnected only changes the status; no
                            // reset runs.
                            case StatusEnum.Disconnected:
                                this.status = newStatus;
                                break;
                            case StatusEnum.Closed:
                            case StatusEnum.Error:
                            case StatusEnum.AuthError:
                                this.status = newStatus;
                                this.Shutdown(this.status);
                                break;
                            default:
                                throw new InvalidOperationException("Invalid MessageHandler status change: from " + this.status + " to " + newStatus);
                        }
                        break;
                    case StatusEnum.Connected:
                        switch (newStatus)
                        {
                            case StatusEnum.Disconnected:
                            case StatusEnum.Closed:
                            case StatusEnum.Error:
                            case StatusEnum.AuthError:
                                // Any loss of a live connection first drops to Disconnected; a
                                // terminal target is reached on the loop's next pass.
                                this.status = StatusEnum.Disconnected;
                                this.ResetConnection();
                                break;
                            default:
                                throw new InvalidOperationException("Invalid MessageHandler status change: from " + this.status + " to " + newStatus);
                        }
                        break;
                    case StatusEnum.Disconnected:
                        switch (newStatus)
                        {
                            case StatusEnum.Connected:
                                this.status = StatusEnum.Connected;
                                newStatus = this.status;
                                break;
                            case StatusEnum.Closed:
                            case StatusEnum.Error:
                            case StatusEnum.AuthError:
                                this.status = newStatus;
                                this.Shutdown(this.status);
                                break;
                            default:
                                throw new InvalidOperationException("Invalid MessageHandler status change: from " + this.status + " to " + newStatus);
                        }
                        break;
                    // Terminal states are entered only through the Shutdown calls above, so a
                    // later change just records the value without further teardown.
                    case StatusEnum.Closed:
                    case StatusEnum.Error:
                    case StatusEnum.AuthError:
                        this.status = newStatus;
                        break;
                }
            }
            // Called outside statusLock; after Shutdown the host is null and nothing is sent.
            this.host?.OnStatusChanged(this.status, this.remoteInfo);
        }
    }

    private void ResetConnection()
    {
        // Undoes what OnConnectionEstablished set up: the server's forceClose service, or the
        // client's route and remote node id. Clearing established makes the next connect count as
        // the first.
        this.sendingEnabled = false;
        this.remoteInfo = null;
        this.hostChannel.Reset();
        this.topicChannel.Reset();
        if (this.isServer)
        {
            this.manager.RemoveLocalService("/m/forceClose", this.handlerName, new CompletionCallback(this.OnForceClose));
        }
        else
        {
            this.manager.RemoveRoute(this.manager.RemoteNode, this.handlerName, new CompletionCallback(this.Enqueue));
            this.manager.RemoteNodeId = null;
        }
        this.established = false;
    }

    private void Shutdown(StatusEnum finalStatus)
    {
        // The closed check and set are atomic under this lock, so only the first caller tears
        // down.
        lock (this)
        {
            if (this.closed)
            {
                return;
            }
            this.closed = true;
        }
        this.stopping = true;
        lock (this.queueLock)
        {
            // Releases the reference and read-only count that Enqueue took for each queued
            // message.
            while (this.sendQueue.Count > 0)
            {
                RawMessage pending = this.sendQueue.Dequeue();
                if (pending?.Payload != null)
                {
                    pending.Payload.ReleaseReference();
                    pending.Payload.DecrementReadOnly();
                }
            }
        }
        // A null entry wakes the send loop so it sees stopping and exits.
        this.Enqueue(null);
        this.RemoteCmId = null;
        this.manager.RemoveSnapshotSources(new RouteCloseSnapshot(this.hostChannel.CloseRoutes), new RouteCloseSnapshot(this.topicChannel.CloseRoutes));
        // Notifies before host is cleared; SetStatus's own notify then finds host null.
        this.host?.OnStatusChanged(finalStatus, this.remoteInfo);
        this.topicChannel = null;
        this.hostChannel = null;
        this.host = null;
        this.manager = null;
        this.Log(LogLevel.Debug, "Closed", new object[0]);
    }

    internal void OpenSession()
    {
        this.localInfo = SharedSettings.GetSnapshot();
        lock (this)
        {
            if (this.closed)
            {
                return;
            }
            // Stamps the local node id as "id", which the peer reads as its RemoteCmId on the
            // first connect.
            this.localInfo["id"] = this.manager.LocalNodeId;
        }
        this.stopping = false;
        // A server waits to send until the client's first connect arrives, when
        // OnConnectionEstablished enables sending.
        if (!this.isServer)
        {
            this.EnableSending();
        }
    }

    private void EnableSending()
    {
        lock (this.queueLock)
        {
            if (this.closed)
            {
                return;
            }
            this.hostChannel.Resync();
            this.topicChannel.Resync();
            // Restarts the echo timeout window: with echoCounter 7, lastEchoReply becomes 6, so
            // echoes 7 to 10 may go unanswered and the next idle period after them closes the
            // connection.
            this.lastEchoReply = this.echoCounter - 1L;
            // Makes the first message after enabling a connect message, even if no channel
            // changed.
            this.connectPending = true;
            this.sendingEnabled = true;
            this.Wake();
        }
    }

    private RawMessage BuildConnectMessage()
    {
        ArgMap connectArgs = new ArgMap(this.localInfo);
        bool forceConnect;
        lock (this.queueLock)
        {
            forceConnect = this.connectPending;
            this.connectPending = false;
        }
        bool hostsChanged = this.hostChannel?.AppendChanges(connectArgs) ?? false;
        // The non-short-circuit | lets the topic channel append its changes even when the host
        // channel already had some.
        bool changed = (this.topicChannel?.AppendChanges(connectArgs) ?? false) | hostsChanged;
        if (!changed && !forceConnect)
        {
            return null;
        }
        // Takes the reference that SendLoop's finally releases, matching what Enqueue does for
        // queued messages.
        connectArgs.AddReference();
        connectArgs.IncrementReadOnly();
        return RawMessage.CreateMethodMessage("connect", connectArgs);
    }

    internal void OnDisconnected(DisconnectError error)
    {
        StatusEnum newStatus;
        switch (error)
        {
            case DisconnectError.AuthenticationFailed:
                newStatus = StatusEnum.AuthError;
                break;
            case DisconnectError.UnableToConnect:
            case DisconnectError.JsonFailure:
            case DisconnectError.Disconnected:
                newStatus = StatusEnum.Disconnected;
                break;
            case DisconnectError.Closed:
                newStatus = StatusEnum.Closed;
                break;
            default:
                newStatus = StatusEnum.Error;
                break;
        }
        if (this.manager != null)
        {
            MThreadPool.QueueUserWorkItem(new Action(() =>
            {
                // The publish runs on a pool thread and reads manager again there, since SetStatus
                // below may already have shut the handler down and nulled it.
                ICommunicationManager communicationManager = this.manager;
                if (communicationManager == null)
                {
                    return;
                }
                ArgMap changeArgs = new ArgMap();
                changeArgs[ProtocolConstants.DisconnectKey] = this.RemoteCmId;
                changeArgs[ProtocolConstants.ErrorCodeKey] = (int)error;
                changeArgs[ProtocolConstants.MhStatusKey] = newStatus.ToString();
                communicationManager.Publish(ProtocolConstants.ConnectionChangeKey, changeArgs);
            }));
        }
        this.SetStatus(newStatus);
    }

    internal void ProcessIncoming(RawMessage message)
    {
        message.Trace(new object[] { "TEP#", this.InstanceIdText, " receiving" });
        // Anything other than a manager-to-manager message with no destination node is routed
        // through the manager, and only after the first connect.
        if (message.MessageType != MessageType.ManagerToManager || message.DestinationNode.Length != 0)
        {
            if (!this.established)
            {
                throw new InvalidOperationException("Message received during initialization is not an M message");
            }
            try
            {
                // Tagging the message with this handler's name makes Enqueue drop it if routing
                // sends it straight back here.
                message.MessageHandlerName = this.handlerName;
                this.manager.DispatchMessage(message);
                return;
            }
            catch (Exception ex)
            {
                this.logger.Warn("Error delivering message: ServicePath=" + message.ServicePath + ", error=" + ex.Message);
                return;
            }
        }
        string serviceName = message.ServiceName;
        switch (serviceName)
        {
            case "connect":
                bool firstConnect = false;
                this.AppName = message.Payload.GetString("appName");
                // Only the first connect sets the remote id and info and registers routes; later
                // connects just update the channels.
                if (!this.established)
                {
                    this.RemoteCmId = (string)message.Payload["id"];
                    if (this.RemoteCmId == null)
                    {
                        throw new InvalidOperationException("Missing remote host id on 1st connect");
                    }
                    this.remoteInfo = message.Payload;
                    this.OnConnectionEstablished();
                    this.Log(LogLevel.Info, "Connected, remote cm=" + this.RemoteCmId, new object[0]);
                    firstConnect = true;
                }
                ArgMap payload = message.Payload;
                this.topicChannel.ApplyRemoteChanges((ArgList)payload["addTopics"], (ArgList)payload["rmTopics"]);
                this.hostChannel.ApplyRemoteChanges((ArgList)payload["addHosts"], (ArgList)payload["rmHosts"]);
                if (!firstConnect)
                {
                    break;
                }
                this.SetStatus(StatusEnum.Connected);
                break;
            case "echo":
                // Adds this machine's DNS name and the entry module's name to the echoed payload.
                message.Payload[LocalHandler.HostDnsKey] = Dns.GetHostName();
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    message.Payload[LocalHandler.ProgramKey] = entryAssembly.ManifestModule.Name;
                }
                RawMessage reply;
                // A message with From is answered as a response to that sender; otherwise it gets
                // an echoReply method message.
                if (message.From != null)
                {
                    reply = RawMessage.CreateWithError(message.From, message.Payload, null);
                }
                else
                {
                    reply = RawMessage.CreateMethodMessage("echoReply", message.Payload);
                }
                this.Enqueue(reply);
                break;
            case "echoReply":
                // Replies without echoNum are ignored; a received number moves the echo timeout
                // window forward.
                if (!message.Payload.ContainsKey("echoNum"))
                {
                    break;
                }
                this.lastEchoReply = message.Payload.GetLong("echoNum");
                break;
            case "log":
                try
                {
                    this.manager.DispatchMessage(message);
                    break;
                }
                catch (Exception ex)
                {
                    this.logger.Warn("Error delivering log message: ServicePath=" + message.ServicePath + ", error=" + ex.Message);
                    break;
                }
            default:
                this.Log(LogLevel.Error, "Unknown /m service: " + message.ServiceName, new object[0]);
                break;
        }
    }

    private void OnConnectionEstablished()
    {
        // Before registering its own forceClose service, a server dispatches forceClose with the
        // remote id, so other server handlers still bound to that peer close while this one is not
        // yet listening.
        if (this.isServer)
        {
            RawMessage forceCloseMessage = RawMessage.CreateMethodMessage(ForceCloseService, new ArgMap()
            {
                { RemoteIdKey, this.RemoteCmId }
            });
            this.manager.DispatchMessage(forceCloseMessage);
        }
        this.established = true;
        if (this.isServer)
        {
            this.EnableSending();
        }
        else
        {
            this.manager.RemoteNodeId = this.RemoteCmId;
        }
        // Adds the peer's id to the host channel as if the peer had announced it.
        this.hostChannel.ApplyRemoteChanges(new ArgList()
        {
            this.RemoteCmId
        }, null);
        if (this.isServer)
        {
            this.manager.AddLocalService("/m/forceClose", this.handlerName, new CompletionCallback(this.OnForceClose));
        }
        else
        {
            this.manager.AddRoute(this.manager.RemoteNode, this.handlerName, new CompletionCallback(this.Enqueue));
        }
        ArgMap connectArgs = new ArgMap();
        connectArgs[ProtocolConstants.ConnectKey] = this.RemoteCmId;
        this.manager.Publish(ProtocolConstants.ConnectionChangeKey, connectArgs);
        this.Log(LogLevel.Debug, "Connection established", new object[0]);
    }

    private void OnForceClose(RawMessage message)
    {
        string remoteId = message.Payload.GetString(RemoteIdKey, null);
        // Only the handler serving the same remote id closes; a missing id never matches.
        if (!this.RemoteCmId.Equals(remoteId))
        {
            return;
        }
        this.Log(LogLevel.Info, "Closing due to new connection.", new object[0]);
        this.Close(StatusEnum.Closed);
    }

    public void Dispose()
    {
        this.ReleaseHandles(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void ReleaseHandles(bool disposing)
    {
        // Only the wake event is released; a second Dispose finds it null and does nothing.
        if (!disposing || this.wakeEvent == null)
        {
            return;
        }
        this.wakeEvent.Close();
        this.wakeEvent = null;
    }

    private void Enqueue(RawMessage message)
    {
        // Drops messages this handler delivered itself, so routing cannot loop them back onto the
        // same link; a null message is queued as a wake-up entry.
        if (message != null && this.handlerName.Equals(message.MessageHandlerName))
        {
            return;
        }
        if (message?.Payload != null)
        {
            // Each queued message holds one reference and one read-only count, released in
            // SendLoop's finally or by Shutdown's drain.
            message.Payload.AddReference();
            message.Payload.IncrementReadOnly();
        }
        lock (this.queueLock)
        {
            this.sendQueue.Enqueue(message);
        }
        this.wakeEvent.Set();
    }

    private void Wake()
    {
        this.wakeEvent.Set();
    }

    private void SendLoop()
    {
        try
        {
            RawMessage message;
            bool stop;
            do
            {
                message = null;
                // Stop is decided before dequeuing, and dequeuing a message clears it, so that
                // message is still handled.
                stop = this.stopping || (Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0;
                try
                {
                    try
                    {
                        if (this.sendingEnabled)
                        {
                            // A pending connect message goes out ahead of anything queued.
                            message = this.BuildConnectMessage();
                        }
                        lock (this.queueLock)
                        {
                            if (message == null && this.sendQueue.Count > 0)
                            {
                                message = this.sendQueue.Dequeue();
                                stop = false;
                            }
                        }
                        if (stop)
                        {
                            break;
                        }
                        if (message == null)
                        {
                            // After 5 seconds with no wake-up while sending is enabled, an echo is
                            // queued, or the host connection is closed once four echoes in a row
                            // are unanswered.
                            if (!this.wakeEvent.WaitOne(EchoIntervalMs) && this.sendingEnabled)
                            {
                                if (this.echoCounter > 4L + this.lastEchoReply)
                                {
                                    this.host.CloseConnection();
                                    this.logger.Error("Connection CLOSED due to echo timeout");
                                }
                                else
                                {
                                    this.logger.Trace("Sending echo message");
                                    ArgMap echoArgs = new ArgMap();
                                    echoArgs.Add("echoNum", this.echoCounter++);
                                    RawMessage echoMessage = RawMessage.CreateMethodMessage("echo", echoArgs);
                                    this.Enqueue(echoMessage);
                                }
                            }
                        }
                        else if (this.sendingEnabled)
                        {
                            message.Trace(new object[] { "TEP#", this.InstanceIdText, " sending" });
                            // Converts the message to its wire form, addressed from the local node
                            // to the peer.
                            ArgMap wireMessage = message.ToRemoteArgMap(this.manager.LocalNodeId, this.RemoteCmId);
                            this.host.Send(wireMessage);
                        }
                        else
                        {
                            // With no connection, a request that expects a reply gets a
                            // Disconnected error sent back locally; other messages are dropped.
                            string from = message.From;
                            if (from != null)
                            {
                                MessageException error = new MessageException("No connection to: " + message.ServicePath, MessageErrorCode.Disconnected);
                                RawMessage errorReply = RawMessage.CreateWithError(from, null, error);
                                this.manager.DispatchMessage(errorReply);
                            }
                        }
                    }
                    catch (SocketException ex)
                    {
                        // Socket failures are answered only for manager-to-manager requests that
                        // have a sender; others are dropped silently.
                        if (message != null && message.MessageType == MessageType.ManagerToManager && message.From != null)
                        {
                            MessageException error = new MessageException(ex.Message, MessageErrorCode.Disconnected);
                            RawMessage errorReply = RawMessage.CreateWithError(message.From, null, error);
                            this.manager.DispatchMessage(errorReply);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this.logger.IsErrorEnabled)
                        {
                            this.logger.Error("#### Error sending message: ");
                            if (message != null)
                            {
                                this.logger.Error(string.Format(CultureInfo.InvariantCulture, "#### {0}", new object[] { message }));
                            }
                            this.Log(LogLevel.Error, ex.Message + " -- \n" + ex.StackTrace, new object[0]);
                        }
                        if (message != null && message.MessageType == MessageType.ManagerToManager && message.From != null)
                        {
                            MessageException error = new MessageException(ex.Message, MessageErrorCode.Disconnected);
                            RawMessage errorReply = RawMessage.CreateWithError(message.From, null, error);
                            this.manager.DispatchMessage(errorReply);
                        }
                    }
                }
                finally
                {
                    // Balances the reference taken by Enqueue or BuildConnectMessage, whether the
                    // send worked or not; null entries skip this.
                    message?.Payload?.ReleaseReference();
                    message?.Payload?.DecrementReadOnly();
                }
            }
            while (!stop);
        }
        catch (Exception ex)
        {
            // An exception escaping the loop ends sending for this handler.
            this.logger.Error("Error in sendLoop: " + ex.Message);
        }
    }

    /// <summary>
    /// Values from 100 up are terminal: SetStatus shuts down when it first enters Closed, Error or
    /// AuthError.
    /// </summary>
    internal enum StatusEnum : int
    {
        Connecting = 0,
        Connected = 1,
        Disconnected = 2,
        Closed = 100,
        Error = 200,
        AuthError = 201,
    }
}
