/*
 * Delegate signature for handlers of context menu events.
 */
namespace Agilent.GartaLin.Connectivity
{
	public delegate void ContextMenuEventHandler(
		object sender,
		ContextMenuEventArgs e);
}
