namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using Connectivity.Common;

    /// <summary>
    /// Converter that split the instruments to view list.
    /// </summary>
    public class EnumerableStringConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sequence = value.As<System.Collections.Generic.IEnumerable<string>>();
            var enumerable = sequence == null ? null : sequence.ToArray();
            if (enumerable != null)
            {
                int length = enumerable.Length;
                string viewStr = string.Empty;
                for (int i = 0; i < length; i++)
                {
                    if (i == length - 1)
                    {
                        viewStr = viewStr.Combine(enumerable[i]);
                    }
                    else
                    {
                        viewStr = viewStr.Combine(enumerable[i]).Combine(Environment.NewLine);
                    }
                }

                return viewStr;
            }

            return null;
        }

        /// <summary>
        /// Converts back.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// Returns instruments.
        /// </returns>
        /// <exception cref="System.NotImplementedException">Does not support the method in this case.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
