using System.Windows;
using System.Windows.Controls;
using ConnectionExpert.Client.Framework.Utilities;
using Connectivity.DomainServices;
using Connectivity.Presentation.ViewModel;
using Connectivity.Services;
using Connectivity.UIControls;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.Client.Components.Instruments.ViewModels;
using Connectivity.UIControls.Properties;

namespace ConnectionExpert.Client.Components.Instruments
{
	/// <summary>
	/// 	Serial Instrument Option page
	/// </summary>
	public partial class SerialInstrumentEditView : UserControl
	{
		public SerialInstrumentEditView()
		{
			InitializeComponent();
		}
	}
}
