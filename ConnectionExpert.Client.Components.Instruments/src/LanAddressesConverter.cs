namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Windows.Data;
    using Connectivity.Common;

    /// <summary>
    /// A converter that converts the collection of addresses for display.
    /// </summary>
    public class LanAddressesConverter : IValueConverter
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
            var result = new ObservableCollection<LanAddressViewModel>();
            var addresses = value.As<ObservableCollection<LanAddressViewModel>>();
            if (null != addresses)
            {
                var addressViews = addresses.OrderBy(a => a.Name, new LanAddressProtocolComparer()).ToArray();
                LanAddressViewModel defAddress = addressViews.FirstOrDefault();
                if (defAddress != null)
                {
                    var name = defAddress.Name;
                    var sb = new StringBuilder();
                    sb.Append(name).Append(SR.GetString("LabelDefaultProtocol"));
                    var headerStr = sb.ToString();
                    defAddress.Header = headerStr;
                }

                for (int i = 0; i < addressViews.Count(); i++)
                {
                    if (i == 0)
                    {
                        addressViews[i].IsSelected = true;
                    }
                    else
                    {   
                        addressViews[i].IsSelected = false;
                    }

                    result.Add(addressViews[i]);
                }
            }

            return result;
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

        private class LanAddressProtocolComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                int xOrder = this.GetOrder(x);
                int yOrder = this.GetOrder(y);
                return yOrder - xOrder;
            }

            private int GetOrder(string protocol)
            {
                int result = 0;
                if (protocol.ToLower() == "HiSLIP".ToLower())
                {
                    result = 100;
                }
                else if (protocol.ToLower() == "VXI-11".ToLower())
                {
                    result = 50;
                }
                else
                {
                    result = 0;
                }

                return result;
            }
        }
    }
}
