/*
 * ConnectionExpert.Client.Components.Instruments imports Connectivity.Common.Globalization but uses none of its members; this internal type only
 * makes the namespace exist.
 */
namespace Connectivity.Common.Globalization
{
    internal static class NamespaceMarker
    {
    }
}
