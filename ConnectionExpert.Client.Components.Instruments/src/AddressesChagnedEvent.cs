/*
 * Prism pub-sub event whose payload is a sequence of RawAddressModel items.
 */
using System.Collections.Generic;
using ConnectionExpert.DataContracts;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AddressesChagnedEvent : PubSubEvent<IEnumerable<RawAddressModel>>
    {
    }
}
