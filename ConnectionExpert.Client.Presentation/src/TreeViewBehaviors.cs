/*
 * Provides an attached bool property that, when set true on a TreeViewItem, scrolls each newly
 * selected item into view. Setting it true subscribes a shared static handler to the item's
 * Selected event, and setting it false removes that handler. On other element types the value is
 * stored but has no effect.
 */
using System.Windows;
using System.Windows.Controls;

namespace ConnectionExpert.Client.Presentation
{
   public static class TreeViewBehaviors
   {
      public static readonly DependencyProperty BringSelectionIntoViewProperty =
      DependencyProperty.RegisterAttached("BringSelectionIntoView", typeof(bool), typeof(TreeViewBehaviors),
         new UIPropertyMetadata(false, OnBringSelectionIntoViewChanged));

      public static bool GetBringSelectionIntoView(DependencyObject obj)
      {
         return (bool)obj.GetValue(BringSelectionIntoViewProperty);
      }

      public static void SetBringSelectionIntoView(DependencyObject obj, bool value)
      {
         obj.SetValue(BringSelectionIntoViewProperty, value);
      }

      private static void OnBringSelectionIntoViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         TreeViewItem item = d as TreeViewItem;
         if (item == null)
            return;

         if (!(e.NewValue is bool))
            return;
         // The change callback runs only when the value really changes, so repeated true
         // assignments do not subscribe twice.
         if ((bool)e.NewValue)
            item.Selected += OnTreeViewItemSelected;
         else
            item.Selected -= OnTreeViewItemSelected;
      }

      private static void OnTreeViewItemSelected(object sender, RoutedEventArgs e)
      {
         // Selected bubbles, so a handler on an ancestor item also sees a descendant's selection.
         // Using OriginalSource scrolls the item actually selected.
         var item = e.OriginalSource as TreeViewItem;
         if (item != null)
            item.BringIntoView();
      }
   }
}
