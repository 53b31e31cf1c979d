namespace ConnectionExpert.Client.Components.Instruments
{
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// The event is notified to update the menu item commands when some states are changed.
    /// </summary>
    public class UpdateMenuCommandsEvent : PubSubEvent<string>
    {
    }
}
