/*
 * Wraps another ICommunicationIO and logs every call in both directions at Warn level, under a
 * logger named by name. Init keeps the caller's notifier but registers this object with the inner
 * IO. Each event from the inner IO is therefore logged here and then passed on unchanged, while
 * SendMessage and Close are logged and then forwarded. ServerManager inserts it for listeners that
 * set listenerNeedsTrace and names each connection "Svr #" plus its number.
 */
using System;
using Keysight.CommunicationsFabric.Protocol;
internal class TracingCommunicationIO : Keysight.CommunicationsFabric.Protocol.ICommunicationIO, Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier {
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
    private readonly string name;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
    private readonly Keysight.CommunicationsFabric.Protocol.Logger logger;
    private readonly Keysight.CommunicationsFabric.Protocol.ICommunicationIO inner;
    private Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier notifier;
    internal TracingCommunicationIO(string name, Keysight.CommunicationsFabric.Protocol.ICommunicationIO inner) {
        this.name = name;
        this.inner = inner;
        this.logger = Keysight.CommunicationsFabric.Protocol.LogManager.GetLogger(name);
        this.logger.Warn(name + " Created");
    }
    public bool IsConnected {
        get {
            return this.inner.IsConnected;
        }
    }
    public void Init(Keysight.CommunicationsFabric.Protocol.ArgMap ioParameters, Keysight.CommunicationsFabric.Protocol.ICommunicationNotifier notifier) {
        this.notifier = notifier;
        this.logger.Warn(this.name + " Starting");
        // Passing this rather than notifier is what routes the inner IO's events through the
        // logging callbacks below.
        this.inner.Init(ioParameters, this);
    }
    public void SendMessage(Keysight.CommunicationsFabric.Protocol.ArgMap message) {
        // The message is logged before it is sent, so the trace shows it even when the inner send
        // throws.
        this.logger.Warn(this.name + " Sending: " + Keysight.CommunicationsFabric.Protocol.Json.Encode(message, 2L));
        this.inner.SendMessage(message);
    }
    public void Close() {
        this.logger.Warn(this.name + " Closing");
        this.inner.Close();
    }
    /// <summary>
    /// Each callback needs Init to have run first, since notifier is null until then.
    /// </summary>
    public void OnConnectionEstablished(Keysight.CommunicationsFabric.Protocol.ICommunicationIO io, Keysight.CommunicationsFabric.Protocol.ArgMap connectionParameters) {
        this.logger.Warn(this.name + " onConnectionEstablished");
        this.notifier.OnConnectionEstablished(io, connectionParameters);
    }
    public void OnConnectionDisconnect(Keysight.CommunicationsFabric.Protocol.DisconnectError errCode, string reason) {
        this.logger.Warn(this.name + " onConnectionDisconnect: " + reason + "(" + System.Convert.ToString(errCode, System.Globalization.CultureInfo.InvariantCulture) + ")");
        this.notifier.OnConnectionDisconnect(errCode, reason);
    }
    public void OnMessageReceived(Keysight.CommunicationsFabric.Protocol.ArgMap message) {
        this.logger.Warn(this.name + " received: " + Keysight.CommunicationsFabric.Protocol.Json.Encode(message, 2L));
        this.notifier.OnMessageReceived(message);
    }
}
