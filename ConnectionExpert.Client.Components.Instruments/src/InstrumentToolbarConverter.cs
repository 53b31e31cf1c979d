namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Windows.Data;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using ConnectionExpert.Client.Framework;

    /// <summary>
    /// InstrumentInfoBar converter.
    /// </summary>
    public class InstrumentToolbarConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            var commands = new ObservableCollection<CommandDescriptor>();
            var instrument = value.As<InstrumentViewModel>();
            if (null != instrument)
            {
                var repository = ServiceLocator.Current.GetService<ICommandDescriptorRepository>();
                var provider = ServiceLocator.Current.GetService<IServiceProvider>();
                var refreshCmd = repository.GetDescriptor("Instrs_RefreshInstrument");
                refreshCmd.Text = SR.GetString("LabelCheckStatus");
                refreshCmd.Description = SR.GetString("TooltipToolbarRefreshBtn");
                var editCmd = repository.GetDescriptor("Instrs_EdithInstrument");
                editCmd.Text = SR.GetString("LabelEdit");
                editCmd.IsVisible = provider.IsInstrumentEditable(instrument.AgentName) || instrument.IsSdi;
                editCmd.Description = SR.GetString("TooltipToolbarEditBtn");
                var removeCmd = repository.GetDescriptor("Instrs_RemoveInstrument");
                removeCmd.Text = SR.GetString("LabelRemove");
                removeCmd.Description = SR.GetString("TooltipToolbarRemoveBtn");
                removeCmd.IsVisible = provider.IsInstrumentRemovable(instrument);
                var separator = repository.GetDescriptor("Instrs_Separator");

                var interactiveIOCmd = repository.GetDescriptor("Instrs_IIO");
                interactiveIOCmd.Text = SR.GetString("LabelIIO");
                interactiveIOCmd.Description = SR.GetString("TooltipToolbarIioBtn");

                var interactiveModalCmd = repository.GetDescriptor("Instrs_IOM");
                interactiveModalCmd.Text = SR.GetString("LabelIOM");
                interactiveModalCmd.Description = SR.GetString("TooltipToolbarIomBtn");

                var ceCmd = repository.GetDescriptor("Instrs_CE");
                ceCmd.Text = SR.GetString("LabelCE");
                ceCmd.Description = SR.GetString("TooltipToolbarCmdExptBtn");

                var bvCmd = repository.GetDescriptor("Instrs_BV");
                bvCmd.Text = SR.GetString("LabelBV");
                bvCmd.Description = SR.GetString("TooltipToolbarBnchVueBtn");

                var webUiCmd = repository.GetDescriptor("Instrs_WebUI");
                webUiCmd.Text = SR.GetString("LabelWebUI");
                webUiCmd.IsVisible = instrument.AgentName == "IoAgentTcpip";
                webUiCmd.Description = SR.GetString("TooltipToolbarWebUiBtn");

                var sfpCmd = repository.GetDescriptor("Instrs_SFP");
                sfpCmd.Text = SR.GetString("LabelSFP");
                sfpCmd.IsVisible = instrument.AgentName == "IoAgentPxi";
                sfpCmd.Description = SR.GetString("TooltipToolbarSfpBtn");

                commands.Add(refreshCmd);
                commands.Add(editCmd);
                commands.Add(removeCmd);
                commands.Add(separator);
                commands.Add(interactiveIOCmd);
                commands.Add(interactiveModalCmd);
                commands.Add(ceCmd);
                commands.Add(bvCmd);
                commands.Add(webUiCmd);
                commands.Add(sfpCmd);

                commands.ForEach(
                    descriptor =>
                    {
                        descriptor.Tag = instrument;
                    });
            }

            return commands;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
        /// <exception cref="System.NotImplementedException">Always thrown when the method is called .</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
