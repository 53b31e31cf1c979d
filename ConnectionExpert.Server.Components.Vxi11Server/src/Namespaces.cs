// A namespace that ModelInterfaceVxi11Server and Vxi11ServerComponent import but take no type from. A namespace
// exists in an assembly only through a type, so it holds one empty internal class.
namespace ConnectionExpert.Framework.Collections
{
    internal static class Vxi11ServerNamespaceMarker { }
}
