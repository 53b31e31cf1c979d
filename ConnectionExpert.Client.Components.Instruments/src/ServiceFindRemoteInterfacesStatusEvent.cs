/*
 * Prism publish/subscribe event whose published payload is a single RemoteInterfaceModel.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    class ServiceFindRemoteInterfacesStatusEvent : PubSubEvent<RemoteInterfaceModel>
    {
    }
}
