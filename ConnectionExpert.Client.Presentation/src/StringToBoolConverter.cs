/*
 * Turns a bound string into a bool: null or empty gives EmptyValue, and anything else gives its
 * opposite. The markup extension form returns a shared instance with EmptyValue false, and Revert
 * is a shared instance with EmptyValue true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ConnectionExpert.Client.Presentation
{
   [MarkupExtensionReturnType(typeof(IValueConverter))]
   public sealed class StringToBoolConverter : MarkupExtension, IValueConverter
   {
      public static readonly StringToBoolConverter Revert = new StringToBoolConverter { EmptyValue = true };
      private static readonly StringToBoolConverter Default = new StringToBoolConverter();

      public bool EmptyValue { get; set; }

      public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
      {
         // The cast throws for a non-string value. With Revert, for example, an empty string gives
         // true and "abc" gives false.
         return string.IsNullOrEmpty((string)value) ? EmptyValue : !EmptyValue;
      }

      public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
      {
         throw new System.NotImplementedException();
      }


      public override object ProvideValue(System.IServiceProvider serviceProvider)
      {
         return Default;
      }
   }
}
