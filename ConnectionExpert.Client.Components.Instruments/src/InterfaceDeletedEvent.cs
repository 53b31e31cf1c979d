namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.InstrumentShared;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Event to indicate that an interface is deleted.
    /// </summary>
    public class InterfaceDeletedEvent : PubSubEvent<InterfaceViewModel>
    {
    }
}
