namespace ConnectionExpert.Client.Components.Instruments
{
    using System.Collections.Generic;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Event to indicate that new instruments are deleted.
    /// </summary>
    public class InstrumentsDeletedEvent : PubSubEvent<IEnumerable<ConnectionExpert.DataContracts.RawInstrumentModel>>
    {
    }
}
