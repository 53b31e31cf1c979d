// Namespaces of this assembly that callers import (ConnectionExpert.Client.Components.Instruments: Events, ConnectionExpert.Server.Components.Vxi11Server: Collections) but whose types they do not use.
namespace ConnectionExpert.Framework.Events
{
}

namespace ConnectionExpert.Framework.Collections
{
}
