/*
 * Combines several bound values with a logical AND for multi-bindings. It hands out one shared
 * instance when used as a markup extension.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;

namespace ConnectionExpert.Client.Presentation
{
  public sealed class MultiBooleanConverter : MarkupExtension, IMultiValueConverter
  {
    private static readonly MultiBooleanConverter mDefault = new MultiBooleanConverter();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      // Return true only if all values are true
      return values.All(x =>
      {
        bool result = false;
        // Each value is judged by its ToString text, so a bool true and the string "True" both
        // count. Null, unparsable text or false make the result false, and an empty values array
        // gives true.
        return x != null && bool.TryParse(x.ToString(), out result) && result;
      });
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      return mDefault;
    }
  }
}
