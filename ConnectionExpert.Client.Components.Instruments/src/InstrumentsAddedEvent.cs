namespace ConnectionExpert.Client.Components.Instruments
{
    using System.Collections.Generic;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Event to indicate that new instruments are added.
    /// </summary>
    public class InstrumentsAddedEvent : PubSubEvent<IEnumerable<ConnectionExpert.DataContracts.RawInstrumentModel>>
    {
    }
}
