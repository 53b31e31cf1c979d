namespace ConnectionExpert.Client.Components.Instruments
{
    using System.Collections.Generic;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Event to indicate that instruments are updated.
    /// </summary>
    public class InstrumentsUpdatedEvent : PubSubEvent<IEnumerable<ConnectionExpert.DataContracts.RawInstrumentModel>>
    {
    }
}
