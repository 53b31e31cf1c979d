/*
 * Turns off horizontal scrolling inside a WslHeaderFooterItemsControl once the control has loaded.
 * On Loaded it collects the ScrollViewer elements among the control's visual children and sets
 * each one's horizontal scroll bar to Disabled. With the bar disabled, content is measured against
 * the available width instead of scrolling sideways.
 */
using Keysight.Ccl.Wsl.UI.Controls;
using System.Windows.Interactivity;
using System.Windows.Controls;
using System.Windows;
using ConnectionExpert.Client.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{

    /// <summary>
    /// Defines DisableScrollBehavior
    /// </summary>
    public class DisableScrollBehavior : Behavior<WslHeaderFooterItemsControl>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // The search waits for Loaded because the ScrollViewers come from templates and are
            // only in the visual tree once the control has been laid out.
            AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            // Only ScrollViewers present when Loaded fires are changed; any created later by the
            // control keep their own setting.
            var childrenElements = AssociatedObject.FindVisualChildren<ScrollViewer>();
            foreach (var element in childrenElements)
            {
                element.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }
    }
}
