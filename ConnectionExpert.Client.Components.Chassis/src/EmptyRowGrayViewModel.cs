/*
 * A variant of the spacer row that adds no members of its own.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    public class EmptyRowGrayViewModel : EmptyRowViewModel
    {
    }
}
