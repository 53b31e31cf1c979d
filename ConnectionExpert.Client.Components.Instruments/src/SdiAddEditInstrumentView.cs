/*
 * The dialog content that hosts a custom (SDI) UI agent's add/edit view: a ContentControl named
 * SdiCustomContent that takes the agent's view, above the dialog's own view model.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;
    using Connectivity.Common;
    using Keysight.ConnectionExpert.Public;

    public class SdiAddEditInstrumentView : UserControl
    {
        private readonly ContentControl mCustomContent = new ContentControl();

        public SdiAddEditInstrumentView()
        {
            RegisterName("SdiCustomContent", mCustomContent);
            Content = mCustomContent;
        }

        public SdiAddEditInstrumentViewModel ViewModel
        {
            get { return DataContext as SdiAddEditInstrumentViewModel; }
        }

        /// <summary>Makes the view's model for the custom UI agent's view model.</summary>
        public void Customize(IServiceProvider serviceProvider, ICustomUiViewModel uiAgentAdaptor, string agentId)
        {
            var viewModel = serviceProvider.GetService<SdiAddEditInstrumentViewModel>();
            viewModel.Customize(uiAgentAdaptor, agentId);
            DataContext = viewModel;
        }
    }

    public static class SdiAddEditInstrumentViewExtensions
    {
        /// <summary>Shows the custom UI agent's view for the named device in a dialog.</summary>
        public static void ShowInDialog(this ContentControl view, string deviceName, double width, double height)
        {
            var viewModel = (view as SdiAddEditInstrumentView)?.ViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.Initialize(new DeviceModel { DeviceName = deviceName, AgentName = viewModel.AgentName });
            viewModel.ShowInDialog(view, width, height);
        }
    }
}
