/*
 * Prism pub-sub event whose payload is an InstrumentFavoriteStateSetting.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class FavoriteChangedEvent : PubSubEvent<InstrumentFavoriteStateSetting>
    {
    }
}
