// Namespaces of the framework that callers import but take no type from (ConnectionExpert.Server.Components.LAN LxiXmlBase: Licensing;
// ConnectionExpert.Server.Components.PXI IngotChassis: ChassisComponents, Interfaces; ConnectionExpert.Server.Components.GpibPci BackgroundProcessGpibPci: GPIB). A namespace exists in an
// assembly only through a type, so each holds one empty internal class.
namespace ConnectionExpert.Server.Framework.Licensing
{
    internal static class NamespaceMarker { }
}

namespace ConnectionExpert.Server.Framework.ChassisComponents
{
    internal static class NamespaceMarker { }
}

namespace ConnectionExpert.Server.Framework.Interfaces
{
    internal static class NamespaceMarker { }
}

namespace ConnectionExpert.Server.Framework.GPIB
{
    internal static class NamespaceMarker { }
}
