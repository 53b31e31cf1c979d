/*
 * Lazily enumerates every visual descendant of an element that is of type T, depth first, yielding
 * each parent before its children.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
namespace ConnectionExpert.Client.Presentation
{
   public static class FrameworkElementExtension
   {
      public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
      {
         if (depObj != null)
         {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
               DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
               if (child != null && child is T)
               {
                  yield return (T)child;
               }

               // Recursion descends into every child, whether it matches or not, so nested matches
               // are found too. A null start yields an empty sequence.
               foreach (T childOfChild in FindVisualChildren<T>(child))
               {
                  yield return childOfChild;
               }
            }
         }
      }
   }

}
