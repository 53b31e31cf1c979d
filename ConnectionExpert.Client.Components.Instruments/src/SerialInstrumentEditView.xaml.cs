/*
 * Code-behind for a WPF user control that adds no behaviour beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using ConnectionExpert.Client.Framework.Utilities;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.Client.Components.Instruments.ViewModels;

namespace ConnectionExpert.Client.Components.Instruments
{
	/// <summary>
	/// 	Serial Instrument Option page
	/// </summary>
	public partial class SerialInstrumentEditView : UserControl
	{
		public SerialInstrumentEditView()
		{
			// Loads the markup and assigns any named elements, which stay null until this runs.
			InitializeComponent();
		}
	}
}
