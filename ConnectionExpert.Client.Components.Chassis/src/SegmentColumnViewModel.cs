/*
 * Column type for a bus segment; it adds no members of its own.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    public class SegmentColumnViewModel : TriggerColumnViewModel
    {
    }
}
