/*
 * Maps a bound value to a Visibility: by default Visible when it is a collection with at least one
 * item, and Collapsed when it is empty or not a collection. Used as a markup extension it hands
 * out the instance configured in markup. The static Reverse instance swaps the two results.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ConnectionExpert.Client.Presentation
{
   [MarkupExtensionReturnType(typeof(IValueConverter))]
   public class CollectionToVisibilityConverter : MarkupExtension, IValueConverter
   {
      private static readonly CollectionToVisibilityConverter mReverse = new CollectionToVisibilityConverter
      {
         EmptyTreatment = Visibility.Visible,
         NonEmptyTreatment = Visibility.Collapsed
      };

      public CollectionToVisibilityConverter()
      {
         EmptyTreatment = Visibility.Collapsed;
         NonEmptyTreatment = Visibility.Visible;
      }

      public Visibility EmptyTreatment { get; set; }

      public Visibility NonEmptyTreatment { get; set; }

      public static CollectionToVisibilityConverter Reverse
      {
         get { return mReverse; }
      }

      public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
      {
         var c = value as IEnumerable;
         if (c == null)
         {
            return EmptyTreatment;
         }

         // Only one MoveNext is made, so the collection is never counted in full and a lazy
         // sequence is started but not enumerated further.
         if (c.GetEnumerator()
             .MoveNext())
         {
            return NonEmptyTreatment;
         }

         return EmptyTreatment;
      }

      public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
      {
         throw new System.NotImplementedException();
      }

      /// <summary>
      /// This instance is returned, so EmptyTreatment or
      /// NonEmptyTreatment set on the extension in markup reach the binding.
      /// </summary>
      public override object ProvideValue(System.IServiceProvider serviceProvider)
      {
         return this;
      }
   }
}
