/*
 * Event data that carries one Windows Forms ContextMenu in a public, writable field.
 */
using System;
using System.Windows.Forms;

namespace Agilent.GartaLin.Connectivity
{
	public class ContextMenuEventArgs : System.EventArgs
	{
		public ContextMenu ContextMenu = null;
		public ContextMenuEventArgs(ContextMenu menu) { ContextMenu = menu; }
	}
}
