/*
 * Prism pub/sub event types that carry batches of raw address or interface models.
 * DefaultAddressRepository and DefaultInterfaceRepository publish them when server change
 * notifications arrive.
 */
using System.Collections.Generic;
using ConnectionExpert.DataContracts;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AddressesAddedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }

    public class AddressesUpdatedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }

    public class AddressesDeletedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }

    /// <summary>
    /// Published for sticky addresses reported as removed, with DisplayState already set to
    /// "Failed".
    /// </summary>
    public class AddressesStatusChangedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }

    public class InterfacesChangedEvent : PubSubEvent<IEnumerable<RawInterfaceModel>>
    {
    }
}
