/*
 * Prism event raised when the selected remote interface changes. Its payload pairs the interface
 * model with an agent string.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    class SelectedRemoteInterfaceChangedEvent : PubSubEvent<RemoteInterfaceChangedEventArgs>
    {
    }

    class RemoteInterfaceChangedEventArgs
    {
        public RemoteInterfaceModel Record { get; set; }
        public string Agent { get; set; }
    }
}
