// Enums, callback delegates and interfaces of the messaging fabric.
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>Why a transport closed; 0 means no error recorded.</summary>
    public enum DisconnectError
    {
        None = 0,
        Closed,
        Disconnected,
        Error,
        UnableToConnect,
        AuthenticationFailed,
        JsonFailure,
        InvalidConfiguration,
    }

    /// <summary>Status of the link to a remote mLink; MManager tests values from Frozen onward as "attempt over".</summary>
    public enum LinkStatus
    {
        Connecting,
        Connected,
        Frozen,
        Closed,
        Error,
        AuthenticationError,
    }

    public enum MessageErrorCode
    {
        ServiceHandlerException,
        Disconnected,
        Timeout,
    }

    /// <summary>The kind of a destination: /m/ manager to manager, /p/ publish, /i/ service call.</summary>
    public enum MessageType
    {
        ManagerToManager,
        PublishSubscribe,
        Service,
    }

    public enum DiagnoseTimeoutError
    {
        NoError,
        LocalNotFound,
        LocalNotAvailable,
        WindowsServiceNotFound,
        WindowsServiceNotAvailable,
        ServerNotFound,
    }

    public delegate void SubscriberCallback(string topic, ArgMap argMap);

    public delegate void CallSuccessCallback(ArgMap result);

    public delegate void CallErrorCallback(string error);

    public delegate ArgMap ServiceCalledCallback(string servicePath, string operationId, ArgMap argMap);

    public delegate void ServiceNoWaitCallback(ServiceParameters parameters);

    public delegate void NoWaitResultCallback(ArgMap result, string error);

    internal delegate void CallMessageErrorCallback(MessageException exception);

    internal delegate void CompletionCallback(RawMessage message);

    /// <summary>Told when a node gains its first route (connect) or loses its last one (disconnect).</summary>
    internal delegate void DestinationChangedCallback(string nodeId, string destination);

    /// <summary>A message channel's view of the keys (hosts or topics) the manager routes, with the route names behind each key.</summary>
    internal delegate void TopicSnapshot(System.Collections.Generic.IDictionary<string, string[]> routeNamesByKey);

    /// <summary>Removes every route a message channel added for its remote side.</summary>
    internal delegate void RouteCloseSnapshot();

    public interface ICommunicationManager
    {
        string ServiceNode { get; }

        string LocalNodeId { get; }

        string RemoteNode { get; }

        void Call(string node, string serviceName, string operationId, ArgMap argmap, CallSuccessCallback successCallback, CallErrorCallback errorCallback);

        void Call(string node, string serviceName, string operationId, ArgMap argmap, CallSuccessCallback successCallback, CallErrorCallback errorCallback, long timeoutMilliseconds);

        ArgMap CallWait(string node, string serviceName, string operationId, ArgMap argmap);

        ArgMap CallWait(string node, string serviceName, string operationId, ArgMap argmap, long timeoutMilliseconds);

        void AddSubscriber(string topic, SubscriberCallback callback);

        void RemoveSubscriber(string topic, SubscriberCallback callback);

        void Publish(string topic, ArgMap argmap);

        void AddService(string serviceName, ServiceNoWaitCallback callback, ArgMap registration = null);

        void AddService(string serviceName, ServiceCalledCallback callback, ArgMap registration = null);

        void RemoveService(string serviceName, ServiceNoWaitCallback callback);

        void RemoveService(string serviceName, ServiceCalledCallback callback);
    }

    /// <summary>What the fabric's internals need from a manager beyond the public API.</summary>
    internal interface ICommunicationContext : ICommunicationManager
    {
        DirectoryAgent GetDirectoryAgent();
    }

    internal interface ICommunicationIO
    {
        bool IsConnected { get; }

        void Init(ArgMap ioParameters, ICommunicationNotifier notifier);

        void SendMessage(ArgMap message);

        void Close();
    }

    internal interface ICommunicationNotifier
    {
        void OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters);

        void OnConnectionDisconnect(DisconnectError errCode, string reason);

        void OnMessageReceived(ArgMap message);
    }

    internal interface ICommunicationClientMonitorNotifier
    {
        ICommunicationIO GetCommunicationIO(ArgMap ioParameters);

        void OnConnected(ArgMap connInfo);

        void OnDisconnected(DisconnectError errorCode, string error);
    }

    internal interface IServerListener
    {
        void Start(ArgMap parameters, IListenerHost host);

        void Stop();
    }

    internal interface IListenerHost
    {
        void OnListenerStarted(IServerListener listener, bool succeeded);

        void OnConnectionAccepted(ArgMap parameters, ICommunicationIO io);
    }

    internal interface IHandshakeHandler
    {
        void InitLocalContext(bool isClient, ArgMap ioParameters);

        ArgMap Pack();

        void Unpack(ArgMap message);

        bool IsComplete();

        bool IsAuthentic();
    }

    /// <summary>A directory entry found by CommunicationDirectory.FindServiceByName.</summary>
    internal interface IMServiceDescription
    {
        string Node { get; }
    }

    internal interface IProtocolEngine
    {
    }

    internal interface IEngineProvider
    {
    }

    internal class ProtocolEngine : IProtocolEngine
    {
    }

    partial class CommunicationClientMonitor
    {
        internal interface ICommunicationClientControl
        {
            void send(ArgMap message);

            void onStatus(ConnectionStateTracker.StatusEnum status, ArgMap connInfo);

            void closeConnection();
        }
    }

    /// <summary>Raised by FetchWebLinkInfo when the link web service refuses or fails.</summary>
    [Serializable]
    internal class KfJsonException : Exception
    {
        internal KfJsonException(string message, bool isAuthenticationFailure)
            : base(message)
        {
            IsAuthenticationFailure = isAuthenticationFailure;
        }

        internal bool IsAuthenticationFailure { get; }
    }
}
