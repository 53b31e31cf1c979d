namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Connectivity.Common;
    using ConnectionExpert.Client.InstrumentShared;

    /// <summary>
    /// InterfaceDetailView converter.
    /// </summary>
    public class InterfaceDetailConverter : IValueConverter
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

            InstrumentEditViewModel editViewModel = null;
            var interfaceView = value.As<InterfaceViewModel>();
            if (null != interfaceView)
            {
                editViewModel =
                    ServiceLocator.Current.GetService<IServiceProvider>().GetService<InstrumentEditViewModel>(
                        interfaceView.AgentName);

                if (null != editViewModel)
                {
                    editViewModel.AgentName = interfaceView.AgentName;
                    editViewModel.Properties["PersistentId"] = interfaceView.PersistentId;

                    if (!string.IsNullOrEmpty(interfaceView.VisaAddress))
                    {
                        editViewModel.SetDeviceName(interfaceView.VisaAddress);
                        editViewModel.SetHeader(interfaceView.VisaAddress);
                    }

                    interfaceView.DetailContent = editViewModel;
                }
            }

            if (null != editViewModel)
            {
                editViewModel.InViewMode = true;
                editViewModel.LoadedCommand.Execute(null);
            }

            return editViewModel;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value.If the method returns null, the valid null value is used.</returns>
        /// <exception cref="System.NotImplementedException">Does not support the method in this case.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
