/*
 * Prism pub-sub event type whose payload is a sequence of RawInstrumentModel items, shared through
 * the event aggregator.
 */
using System.Collections.Generic;
using ConnectionExpert.DataContracts;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AddDiscoveredInstrumentsEvent : PubSubEvent<IEnumerable<RawInstrumentModel>>
    {
    }
}
