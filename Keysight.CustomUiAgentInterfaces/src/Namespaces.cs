// ConnectionExpert.Client.Components.Instruments imports the namespaces Keysight.CustomUiAgentInterfaces and Keysight.CustomUiAgentInterfaces.Model of this
// assembly but uses no type from them; these empty internal holders only make the namespaces exist.
namespace Keysight.CustomUiAgentInterfaces
{
    internal static class NamespaceHolder { }
}

namespace Keysight.CustomUiAgentInterfaces.Model
{
    internal static class NamespaceHolder { }
}
