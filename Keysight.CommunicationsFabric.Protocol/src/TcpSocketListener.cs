/*
 * Runs a TCP listener on a pool thread and hands each accepted client to its IListenerHost. Start
 * queues Run and waits up to two seconds for the listen socket to open. Run retries opening every
 * five seconds and reports only its first attempt through OnListenerStarted, then loops on
 * AcceptTcpClient until Stop. Stop sets the stopping flag and stops the socket under a lock on
 * this instance, which also ends a blocked accept.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
internal class TcpSocketListener : IServerListener, System.IDisposable {
    private Keysight.CommunicationsFabric.Protocol.ArgMap parameters;
    private IListenerHost host;
    private System.Net.Sockets.TcpListener listener;
    private bool stopping;
    void IServerListener.Start(Keysight.CommunicationsFabric.Protocol.ArgMap parameters, IListenerHost host) {
        this.parameters = parameters;
        this.host = host;
        Keysight.CommunicationsFabric.Protocol.MThreadPool.QueueUserWorkItem(new System.Action(this.Run), "CommIoSvrTcpSocket Listener");
        // startedEvent is set only after a successful open, so when the first attempt fails Start
        // returns after the full 2000 ms timeout.
        this.startedEvent.WaitOne(2000);
    }
    void IServerListener.Stop() {
        lock (this) {
            this.stopping = true;
            this.listener?.Stop();
            this.listener = null;
        }
    }
    private void Run() {
        // The port comes from "svrPort", with CommunicationIOTcpSocket's default when absent.
        short port = parameters.GetShort("svrPort", CommunicationIOTcpSocket.DefaultPort);
        string portText = System.Convert.ToString(port, System.Globalization.CultureInfo.InvariantCulture);
        bool firstAttempt = true;
        bool opened;
        while (!this.stopping) {
            opened = false;
            try {
                this.listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(parameters.GetString("svrAddress", "0.0.0.0")), port);
                this.listener.Start();
                opened = true;
                // break leaves the retry loop, but the finally block still runs and reports
                // success when this was the first attempt.
                break;
            } catch (System.Exception ex) {
                opened = false;
                logger.Log(Keysight.CommunicationsFabric.Protocol.LogLevel.Warn, "Failed trying to open listener port " + portText, ex);
            } finally {
                // Only the first attempt is reported, so the host's pending count drops once per
                // listener even if a later retry succeeds.
                if (firstAttempt) {
                    this.host.OnListenerStarted(this, opened);
                    firstAttempt = false;
                }
            }
            // Failed opens are retried every 5000 ms until one succeeds or Stop sets stopping.
            Keysight.CommunicationsFabric.Protocol.CommunicationUtilities.Sleep(5000L);
        }
        // Reached when Stop ran during the retries; any listener left by the last attempt is
        // stopped under the same lock Stop uses.
        if (this.stopping) {
            lock (this) {
                this.listener?.Stop();
                this.listener = null;
            }
            return;
        }
        logger.Debug("TCP Server listener opened on port " + portText);
        this.startedEvent.Set();
        System.Net.Sockets.TcpClient client;
        Keysight.CommunicationsFabric.Protocol.ICommunicationIO io;
        while (!this.stopping) {
            try {
                client = this.listener.AcceptTcpClient();
                io = new Keysight.CommunicationsFabric.Protocol.CommunicationIOTcpSocket(client);
                this.host.OnConnectionAccepted(parameters, io);
            } catch (System.Exception ex) {
                // Stop makes the blocked AcceptTcpClient throw; that exception is expected and not
                // logged, while other failures are logged and the loop keeps accepting.
                if (!this.stopping) {
                    logger.Warn("Exception receiving connection on TCP port " + portText, ex);
                }
            }
        }
        // A local copy is used because Stop may set the field to null on another thread between
        // the check and the call.
        System.Net.Sockets.TcpListener currentListener = this.listener;
        if (currentListener != null) {
            currentListener.Stop();
            this.listener = null;
        }
    }
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing) {
        // Only the wait handle is released here; stopping the socket is done by Stop.
        if (disposing && this.startedEvent != null) {
            this.startedEvent.Close();
            this.startedEvent = null;
        }
    }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Needed due to use of ConditionalAttribute on Logger methods")]
    private readonly Keysight.CommunicationsFabric.Protocol.Logger logger = Keysight.CommunicationsFabric.Protocol.LogManager.GetLogger("CommIoSvrTcpSocket");
    private System.Threading.EventWaitHandle startedEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
}
