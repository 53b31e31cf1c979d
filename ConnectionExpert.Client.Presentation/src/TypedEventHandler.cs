/*
 * Declares an event handler delegate typed on both its sender and its argument.
 */
namespace ConnectionExpert.Client.Presentation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
