/*
 * Prism publish/subscribe event whose payload is a single Int32.
 */
using System;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    class FindRemoteInterfacesDoneEvent : PubSubEvent<Int32>
    {
    }
}
