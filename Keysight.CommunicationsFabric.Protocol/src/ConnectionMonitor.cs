/*
 * Ties one accepted server connection to a MessageHandler: notifications from the ICommunicationIO
 * are forwarded to the handler, and messages the handler sends go back out through the same IO.
 * The handler is started in the constructor, and ServerManager calls Init on the IO only after
 * building the monitor. The connected and disconnected flags, guarded by a lock on this instance,
 * make OpenSession run at most once and never after a disconnect, and make disconnect handling run
 * once. On disconnect the monitor removes itself from its ServerManager.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Globalization;
internal class ConnectionMonitor : Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier, IMonitorHost, System.IDisposable {
    private readonly Keysight.CommunicationsFabric.Protocol.Logger logger;
    private readonly Keysight.CommunicationsFabric.Protocol.ICommunicationIO io;
    private readonly ServerManager manager;
    private MessageHandler messageHandler;
    private bool connected;
    private bool disconnected;
    internal ConnectionMonitor(ManagerConnection connection, Keysight.CommunicationsFabric.Protocol.ICommunicationIO io, ServerManager manager) {
        this.io = io;
        this.manager = manager;
        logger = Keysight.CommunicationsFabric.Protocol.LogManager.GetLogger("CommIoSvrConnMonitor");
        this.messageHandler = new MessageHandler(connection, true, this, logger);
        this.messageHandler.Start();
    }
    void Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier.OnConnectionEstablished(Keysight.CommunicationsFabric.Protocol.ICommunicationIO io, Keysight.CommunicationsFabric.Protocol.ArgMap connectionParameters) {
        lock (this) {
            // Ignores a second establishment as well as one that arrives after a disconnect.
            if (this.connected || this.disconnected) {
                return;
            }
            this.connected = true;
        }
        this.messageHandler.OpenSession();
    }
    void Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier.OnConnectionDisconnect(Keysight.CommunicationsFabric.Protocol.DisconnectError errCode, string reason) {
        lock (this) {
            if (this.disconnected) {
                return;
            }
            this.disconnected = true;
            this.connected = false;
        }
        if (logger.IsInfoEnabled) {
            logger.Info("Disconnect: " + reason + "(" + System.Convert.ToString(errCode, System.Globalization.CultureInfo.InvariantCulture) + ")");
        }
        // The handler is always told Closed; the incoming errCode and reason reach only the log
        // line above.
        this.messageHandler.OnDisconnected(Keysight.CommunicationsFabric.Protocol.DisconnectError.Closed);
        // ServerManager ignores this call once it has been disposed, so a disconnect caused by its
        // own Dispose does not change the monitor list it is iterating.
        this.manager.RemoveMonitor(this);
    }
    void Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier.OnMessageReceived(Keysight.CommunicationsFabric.Protocol.ArgMap message) {
        this.messageHandler.ProcessIncoming(new Keysight.CommunicationsFabric.Protocol.RawMessage(message));
    }
    void IMonitorHost.Send(Keysight.CommunicationsFabric.Protocol.ArgMap message) {
        io.SendMessage(message);
    }
    void IMonitorHost.OnStatusChanged(MessageHandler.StatusEnum status, Keysight.CommunicationsFabric.Protocol.ArgMap details) {
        logger.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Status: {0}: MH #{1} [{2}]", new object[]{status.ToString(), this.messageHandler.InstanceId, this.messageHandler.AppName}));
    }
    public void CloseConnection() {
        Keysight.CommunicationsFabric.Protocol.ICommunicationIO currentIo = io;
        // After a disconnect the IO is not closed again.
        if (this.disconnected) {
            return;
        }
        currentIo.Close();
    }
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing) {
        // Releases only the message handler; the IO is not closed here.
        if (disposing && this.messageHandler != null) {
            this.messageHandler.Dispose();
            this.messageHandler = null;
        }
    }
}
