/*
 * Column type for places where routes are not available; it adds no members of its own.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    public class EmptyRouteColumnViewModel : TriggerColumnViewModel
    {
    }
}
