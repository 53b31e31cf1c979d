namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Interfaces tree's symbol text's visibility converter.
    /// </summary>
    public class IconSymbolConverseConverter : IValueConverter
    {
        /// <summary>
        /// The png extension.
        /// </summary>
        private const string ExtensionPng = ".png";

        /// <summary>
        /// The ico extension.
        /// </summary>
        private const string ExtensionIco = ".ico";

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
            bool result = false;
            if (null != value && value is string)
            {
                var symbol = value.ToString().ToLower();
                result = string.IsNullOrEmpty(symbol) || (!symbol.Contains(ExtensionPng) && !symbol.Contains(ExtensionIco));
            }
            else
            {
                result = true;
            }

            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        /// <exception cref="System.NotImplementedException">Does not implement the method in this case.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
