/*
 * Code-behind for a WPF user control; its layout and content come from the paired XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using ConnectionExpert.Client.Framework.Utilities;
using ConnectionExpert.Client.Framework.ViewInterfaces;
using ConnectionExpert.Client.Components.Instruments.ViewModels;
using ConnectionExpert.Client.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{
	/// <summary>
	/// Interaction logic for RemoteUsbEditView.xaml
	/// </summary>
	public partial class RemoteUsbEditView: UserControl
	{
		public RemoteUsbEditView()
		{
			// Builds the elements declared in the XAML; without this call the control shows
			// nothing.
			InitializeComponent();
		}
	}
}
