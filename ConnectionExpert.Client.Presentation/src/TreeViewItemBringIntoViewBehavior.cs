/*
 * Scrolls a tree view item into view when that item itself becomes selected. It handles the item's
 * Selected event while attached and removes the handler when detaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Presentation
{
   public class TreeViewItemBringIntoViewBehavior : Behavior<TreeViewItem>
   {
      protected override void OnAttached()
      {
         base.OnAttached();

         AssociatedObject.Selected += OnTreeViewItemSelectedChanged;
      }

      protected override void OnDetaching()
      {
         base.OnDetaching();

         AssociatedObject.Selected -= OnTreeViewItemSelectedChanged;      
      }

      private void OnTreeViewItemSelectedChanged(object sender, RoutedEventArgs e)
      {
         // only handle event if the affected item is currently being selected
         // (rather than cascading from children)
         if(sender != e.OriginalSource)
            return;
          // Since sender equals OriginalSource at this point, the item brought into view is always
          // the one the behavior is attached to.
          var trvItemTest = e.OriginalSource as TreeViewItem;
          if (trvItemTest != null)
            trvItemTest.BringIntoView();
      }
   }
}
