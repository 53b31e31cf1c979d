// The node end of a link to a hub, used by CommunicationClientMonitor: it runs a client MessageHandler over the
// monitor's transport and reports the handler's status back through ICommunicationClientControl.
namespace Keysight.CommunicationsFabric.Protocol
{
    internal class ConnectionStateTracker : IMonitorHost
    {
        private readonly CommunicationClientMonitor.ICommunicationClientControl control;
        private readonly MessageHandler handler;

        internal ConnectionStateTracker(ICommunicationContext manager, bool isServer, CommunicationClientMonitor.ICommunicationClientControl control, Logger log)
        {
            this.control = control;
            handler = new MessageHandler((ManagerConnection)manager, isServer, this, log);
        }

        /// <summary>Same values as MessageHandler.StatusEnum.</summary>
        internal enum StatusEnum
        {
            Connecting = 0,
            Connected = 1,
            Disconnected = 2,
            Closed = 100,
            Error = 200,
            AuthError = 201,
        }

        internal string GetRemoteId()
        {
            return handler.RemoteCmId;
        }

        internal void startHandler()
        {
            handler.Start();
        }

        internal void notifyOpen()
        {
            handler.OpenSession();
        }

        internal void processInMessage(RawMessage message)
        {
            handler.ProcessIncoming(message);
        }

        internal void notifyClose(DisconnectError error)
        {
            handler.OnDisconnected(error);
        }

        /// <summary>The monitor gave up: the handler ends with that status.</summary>
        internal void notifyClosing(StatusEnum status)
        {
            handler.Close(status == StatusEnum.Error ? MessageHandler.StatusEnum.Error : MessageHandler.StatusEnum.Closed);
        }

        void IMonitorHost.Send(ArgMap message)
        {
            control.send(message);
        }

        void IMonitorHost.OnStatusChanged(MessageHandler.StatusEnum status, ArgMap details)
        {
            control.onStatus((StatusEnum)status, details);
        }

        void IMonitorHost.CloseConnection()
        {
            control.closeConnection();
        }
    }

    /// <summary>One call of a service as its handler sees it; the answer goes back through ResponseCallback.</summary>
    public class ServiceParameters
    {
        private readonly CommunicationManager manager;
        private RawMessage message;

        internal ServiceParameters(RawMessage message, CommunicationManager manager)
        {
            this.message = message;
            this.manager = manager;
            OperationId = message.OperationId;
            ServiceName = message.ServiceName;
            Payload = message.Payload;
            From = message.From;
        }

        public string OperationId { get; }

        public string ServiceName { get; }

        public ArgMap Payload { get; }

        /// <summary>Where the answer goes; null when the caller wants none.</summary>
        internal string From { get; }

        /// <summary>True until the call has been answered.</summary>
        public bool HasMessage
        {
            get { return message != null; }
        }

        public void ResponseCallback(ArgMap result)
        {
            ResponseCallback(result, null);
        }

        /// <summary>Answers the call: with the result, or as an error when <paramref name="error"/> is given.</summary>
        public void ResponseCallback(ArgMap result, string error)
        {
            ResponseError(result, error == null ? null : new MessageException(error, MessageErrorCode.ServiceHandlerException));
        }

        internal void ResponseError(MessageException error)
        {
            ResponseError(null, error);
        }

        private void ResponseError(ArgMap result, MessageException error)
        {
            RawMessage answered = message;
            message = null;
            if (answered == null || From == null)
            {
                return;
            }

            ((ManagerConnection)manager).MessageFromManager(RawMessage.CreateWithError(From, error == null ? (result ?? new ArgMap()) : null, error));
        }
    }
}
