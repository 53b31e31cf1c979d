// Namespaces some files of this module import but whose types they do not use; these empty internal
// holders only make the namespaces exist.
namespace ConnectionExpert.Client.Components.Instruments.ViewModels
{
    internal static class NamespaceHolder { }
}

// Imported by RemoteInterfaceBaseViewModel; ConnectionExpert.Framework declares the namespace without a type, which does not
// make it exist for other assemblies.
namespace ConnectionExpert.Framework.Events
{
    internal static class NamespaceHolder { }
}
