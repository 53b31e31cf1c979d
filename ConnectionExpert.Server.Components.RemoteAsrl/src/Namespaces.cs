// A namespace that HwConfigAsrlRemote imports but takes no type from. A namespace exists in an assembly only
// through a type, so it holds one empty internal class.
namespace ConnectionExpert.Server.Components.Shared
{
    internal static class NamespaceMarker { }
}
