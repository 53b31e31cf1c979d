namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using Connectivity.Common;
    using Connectivity.Presentation;

    /// <summary>
    /// InstrumentInfoBar converter.
    /// </summary>
    public class LanInstrumentNavigationCommandsConverter : IValueConverter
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
            
            var viewModel = value.As<LanInstrumentEditViewModel>();
            var conditions = Enumerable.Empty<CommandDescriptor>();
            if (null != viewModel)
            {
                var repository = ServiceLocator.Current.GetService<ICommandDescriptorRepository>();
                var discoveredListDescriptor = repository.GetDescriptor("Instrs_DiscoveredList").As<CommandDescriptor>();
                if (null != discoveredListDescriptor)
                {
                    discoveredListDescriptor.Tag = viewModel;
                    discoveredListDescriptor.Description = SR.GetString("TooltipSelectFromListTab");
                }

                var enterAddressDescriptor = repository.GetDescriptor("Instrs_EnterAddress").As<CommandDescriptor>();
                if (null != enterAddressDescriptor)
                {
                    enterAddressDescriptor.Tag = viewModel;
                    enterAddressDescriptor.Description = SR.GetString("TooltipEnterAddressTab");
                }

                if (viewModel.IsEdit)
                {
                    discoveredListDescriptor.IsSelected = false;
                    enterAddressDescriptor.IsSelected = true;
                }
                else
                {
                    discoveredListDescriptor.IsSelected = true;
                    enterAddressDescriptor.IsSelected = false;
                }
                
                conditions = new[] { discoveredListDescriptor, enterAddressDescriptor };
            }

            return conditions;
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
