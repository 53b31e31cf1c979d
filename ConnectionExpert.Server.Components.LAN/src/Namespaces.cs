// A namespace that AutoDiscoveryChangeListener and HwConfigTcpip import but take no type from. A namespace
// exists in an assembly only through a type, so it holds one empty internal class.
namespace Connectivity.Visa
{
    internal static class NamespaceMarker { }
}
