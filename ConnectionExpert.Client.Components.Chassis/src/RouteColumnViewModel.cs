/*
 * A route column that records the bus column number it sits at.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    public class RouteColumnViewModel : TriggerColumnViewModel
    {
        public int ColumnNumber { get; set; }
    }
}
