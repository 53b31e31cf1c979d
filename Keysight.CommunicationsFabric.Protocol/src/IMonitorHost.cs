// The side a MessageHandler sends through and reports to: ConnectionMonitor on the hub, ConnectionStateTracker on a node.
using Keysight.CommunicationsFabric.Protocol;

internal interface IMonitorHost
{
    void Send(ArgMap message);

    void OnStatusChanged(MessageHandler.StatusEnum status, ArgMap details);

    void CloseConnection();
}
