/*
 * Produces content from a bound command descriptor: its text when present, otherwise a TextBlock
 * styled as a symbol when a symbol is set, otherwise null. The markup extension form hands out one
 * shared instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Presentation
{
   [MarkupExtensionReturnType(typeof(IValueConverter))]
   public class CommandDescriptorToContentConverter : MarkupExtension, IValueConverter
   {
      private static readonly CommandDescriptorToContentConverter Default = new CommandDescriptorToContentConverter();

      public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // When the value yields no CommandDescriptor, the method falls through to return null.
         CommandDescriptor descriptor = value.As<CommandDescriptor>();
         if (descriptor != null)
         {
            // Return content for command descriptor
            if (!string.IsNullOrEmpty(descriptor.Text))
            {
               return descriptor.Text;
            }
            // Text takes precedence, so a descriptor with both text and a symbol shows only the
            // text.
            if (descriptor.Symbol != null)
            {
               TextBlock textBlock = new TextBlock();
               // The ResourceDictionary is loaded from this assembly's Generic.xaml on every
               // conversion. A fresh TextBlock is also made each time, because a UI element can
               // have only one parent.
               var resourceDictionary = new ResourceDictionary { Source = new Uri("pack://application:,,,/ConnectionExpert.Client.Presentation;component/Themes/Generic.xaml", UriKind.RelativeOrAbsolute) };
               // If the key is missing or not a Style, the as cast gives null and the TextBlock
               // keeps its default style.
               textBlock.Style = resourceDictionary["SymbolTextBlockStyle"] as Style;
               return textBlock;
            }
         }
         return null;
      }

      public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }


      public override object ProvideValue(IServiceProvider serviceProvider)
      {
         return Default;
      }
   }
}
