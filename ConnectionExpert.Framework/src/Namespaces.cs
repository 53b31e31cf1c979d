// Namespaces of this assembly that callers import (003: Events, 038: Collections) but whose types they do not use.
namespace ConnectionExpert.Framework.Events
{
}

namespace ConnectionExpert.Framework.Collections
{
}
