// Namespaces of this assembly that callers import (ConnectionExpert.Client.Components.Instruments) but whose types they do not use; these empty
// internal holders only make the namespaces exist.
namespace ConnectionExpert.Client.Presentation.Shared
{
    internal static class NamespaceHolder { }
}

namespace ConnectionExpert.Client.Presentation.LocalInstruments
{
    internal static class NamespaceHolder { }
}
