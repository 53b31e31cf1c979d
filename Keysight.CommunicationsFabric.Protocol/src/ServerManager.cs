/*
 * Starts the configured server listeners, tracks the connections they accept and shuts both down
 * on Dispose. StartListeners builds each listener by reflection from the configuration and passes
 * itself as host. Each listener then calls OnListenerStarted once and OnConnectionAccepted for
 * every new client. Each accepted IO is wrapped for authentication, optionally for tracing, and
 * given a ConnectionMonitor kept in monitors until its disconnect calls RemoveMonitor. The
 * disposed flag blocks new monitors and removals during shutdown.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
internal class ServerManager : IListenerHost, System.IDisposable {
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
    private readonly Keysight.CommunicationsFabric.Protocol.Logger logger;
    private readonly ManagerConnection connection;
    private readonly Keysight.CommunicationsFabric.Protocol.ArgMap configuration;
    private long connectionCount;
    private int pendingListeners;
    private bool disposed;
    private readonly System.Collections.Generic.List<Keysight.CommunicationsFabric.Protocol.ArgMap> listeners = new System.Collections.Generic.List<Keysight.CommunicationsFabric.Protocol.ArgMap>();
    private readonly System.Collections.Generic.List<ConnectionMonitor> monitors = new System.Collections.Generic.List<ConnectionMonitor>();
    internal ServerManager(ManagerConnection connection, Keysight.CommunicationsFabric.Protocol.ArgMap configuration) {
        this.connection = connection;
        this.configuration = configuration;
        logger = Keysight.CommunicationsFabric.Protocol.LogManager.GetLogger("CommIoServerManager");
    }
    public event System.EventHandler Started;
    internal void StartListeners() {
        // Expects "svrListenerList" to hold one ArgMap per listener, each with a System.Type under
        // "listenerType"; a missing list throws ArgumentException.
        Keysight.CommunicationsFabric.Protocol.ArgList listenerList = this.configuration.GetArgList("svrListenerList");
        if (listenerList == null) {
            throw new System.ArgumentException("Missing configuration fields");
        }
        // The count is set before any listener starts because a listener may report back during
        // its own Start call, as TcpSocketListener does from its worker thread. With an empty list
        // the count stays 0 and Started is never raised.
        this.pendingListeners = listenerList.Count;
        foreach (Keysight.CommunicationsFabric.Protocol.ArgMap listenerConfig in listenerList) {
            // Each listener gets a deep clone holding its own instance under "listenerInstance",
            // which Dispose later reads back to stop it.
            Keysight.CommunicationsFabric.Protocol.ArgMap parameters = listenerConfig.DeepClone();
            System.Type listenerType = (System.Type)listenerConfig.Get("listenerType");
            IServerListener listener = (IServerListener)System.Activator.CreateInstance(listenerType);
            parameters["listenerInstance"] = listener;
            this.listeners.Add(parameters);
            listener.Start(parameters, this);
            logger.Warn("Started " + listenerType.Name);
        }
        logger.Info("Listeners started");
    }
    void IListenerHost.OnListenerStarted(IServerListener listener, bool succeeded) {
        // Started fires when the last listener reports, whether or not it succeeded; with three
        // listeners the third report takes the count from 1 to 0. The greater-than-zero check
        // keeps any later report from driving the count negative.
        if (this.pendingListeners > 0 && System.Threading.Interlocked.Decrement(ref this.pendingListeners) == 0) {
            this.Started?.Invoke(this, System.EventArgs.Empty);
        }
    }
    void IListenerHost.OnConnectionAccepted(Keysight.CommunicationsFabric.Protocol.ArgMap parameters, Keysight.CommunicationsFabric.Protocol.ICommunicationIO io) {
        // Increment returns the new value, so the first connection is numbered 0 and traced as
        // "Svr #0".
        long connectionNumber = System.Threading.Interlocked.Increment(ref this.connectionCount) - 1;
        Keysight.CommunicationsFabric.Protocol.ICommunicationIO authenticatedIo = new Keysight.CommunicationsFabric.Protocol.CommunicationIOAuthenticator(false, io);
        if (parameters.GetBool("listenerNeedsTrace", false)) {
            authenticatedIo = new TracingCommunicationIO("Svr #" + System.Convert.ToString(connectionNumber, System.Globalization.CultureInfo.InvariantCulture), authenticatedIo);
        }
        ConnectionMonitor monitor = new ConnectionMonitor(connection, authenticatedIo, this);
        lock (this.monitors) {
            // After Dispose a new connection is closed at once and its IO is never initialized.
            if (this.disposed) {
                authenticatedIo.Close();
                return;
            }
            this.monitors.Add(monitor);
        }
        // Init comes after the monitor is in the list, so a disconnect reported from then on finds
        // it there to remove.
        authenticatedIo.Init(parameters, monitor);
    }
    internal void RemoveMonitor(ConnectionMonitor monitor) {
        // Checked before taking the lock because Dispose holds that lock while closing monitors;
        // the lock is reentrant, so a same-thread disconnect callback would otherwise remove from
        // the list inside the foreach.
        if (this.disposed) {
            return;
        }
        lock (this.monitors) {
            this.monitors.Remove(monitor);
        }
    }
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing) {
        // Set first so that RemoveMonitor and OnConnectionAccepted see it before any monitor is
        // closed.
        this.disposed = true;
        foreach (Keysight.CommunicationsFabric.Protocol.ArgMap parameters in this.listeners) {
            IServerListener listener = (IServerListener)parameters["listenerInstance"];
            listener.Stop();
        }
        this.listeners.Clear();
        lock (this.monitors) {
            foreach (ConnectionMonitor monitor in this.monitors) {
                monitor.CloseConnection();
            }
            this.monitors.Clear();
        }
    }
}
