/*
 * Removes the overflow area of a ToolBar once the toolbar has loaded. It collapses the template
 * part named OverflowGrid and sets the margin of the part named MainPanelBorder to zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Presentation
{
   public class HideToolbarOverflowBehavior : Behavior<ToolBar>
   {
      protected override void OnAttached()
      {
        base.OnAttached();
        AssociatedObject.Loaded += AssociatedObject_Loaded;
      }

      void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
      {
        // Unsubscribing on the first Loaded makes the template changes run once, even though
        // Loaded can fire again when the toolbar re-enters the visual tree.
        AssociatedObject.Loaded -= AssociatedObject_Loaded;
        // Find the toolbar's overflow grid. Hide it, and 
        // remove the margin around the toolbar's main panel.
        FrameworkElement overflowGrid = AssociatedObject.Template.FindName("OverflowGrid", AssociatedObject) as FrameworkElement;
        // Each part is looked up by name in the applied template, and a template without that name
        // is left unchanged instead of failing.
        if (overflowGrid != null)
        {
          overflowGrid.Visibility = Visibility.Collapsed;
        }
         FrameworkElement mainPanelBorder = AssociatedObject.Template.FindName("MainPanelBorder", AssociatedObject) as FrameworkElement;
         if (mainPanelBorder != null)
         {
           mainPanelBorder.Margin = new Thickness();
         }
      }
   }
}
