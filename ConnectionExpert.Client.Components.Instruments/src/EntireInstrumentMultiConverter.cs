namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Windows.Data;
    using Connectivity.Common;
    using ConnectionExpert.Framework;

    /// <summary>
    /// Multiple value converter for formating entire name of instrument.
    /// </summary>
    public class EntireInstrumentMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// The size double of every single charactor.
        /// </summary>
        private const double SingleCharacterSize = 7.5;

        /// <summary>
        /// The connector between two string.
        /// </summary>
        private const string Connector = ", ";

        /// <summary>
        ///  Converts source values to a value for the binding target. The data binding engine calls this method when it propagates the values from source bindings to the binding target.
        /// </summary>
        /// <param name="values">The array of values that the source bindings in the MultiBinding produce. The value <see cref="DependencyProperty.UnsetValue" /> indicates that the source binding has no value to provide for conversion.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter"><c>Null</c>.</param>
        /// <param name="culture"><c>Null</c>.</param>
        /// <returns>
        /// A converted value.If the method returns null, the valid null value is used.A return value of <see cref="DependencyProperty.UnsetValue" /> indicates that the converter did not produce a value, and that the binding will use the <see cref="FrameworkPropertyMetadata.FallbackValue" /> if it is available, or else will use the default value.A return value of <see cref="Binding.DoNothing" /> indicates that the binding does not transfer the value or use the <see cref="FrameworkPropertyMetadata.FallbackValue" /> or the default value.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Throws if values is null.</exception>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (null == values)
            {
                throw new ArgumentNullException("values");
            }

            if (values.Length < 5)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            var ioName = values[0].ToString();
            var interfaceName = values[1].ToString();
            var deviceName = values[2].ToString();
            var nickName = values[3].ToString();
            var availableLength = (int)(double.Parse(values[4].ToString()) / SingleCharacterSize);
            if (ioName == KnownConstants.DisplayState_Unknown && interfaceName == KnownConstants.DisplayState_Unknown)
            {
                result.Append(KnownConstants.DisplayState_Unknown);
            }
            else
            {
                var line1 = ioName.Combine(Connector).Combine(interfaceName);
                var viewStr = line1.FormulateText(availableLength);
                result.Append(viewStr);
            }

            result.Append(Environment.NewLine).Append(deviceName.FormulateText(availableLength));
            if (!string.IsNullOrEmpty(nickName))
            {
                result.Append(Environment.NewLine).Append(nickName);
            }

            return result.ToString();
        }

        /// <summary>
        /// Converts a binding target value to the source binding values. Optional.
        /// </summary>
        /// <param name="value">The value that the binding target produces.</param>
        /// <param name="targetTypes">The array of types to convert to. The array length indicates the number and types of values that are suggested for the method to return.</param>
        /// <param name="parameter">The parameter, as a string.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// An array of values that have been converted from the target value back to the source values.
        /// </returns>
        /// <exception cref="NotImplementedException">Does not support unnecessary method.</exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
