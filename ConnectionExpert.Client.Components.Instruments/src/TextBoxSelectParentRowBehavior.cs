/*
 * Marks the address that a TextBox edits as selected as soon as the box gets keyboard focus. On
 * GotFocus it reads the TextBox's DataContext and, when that is an AddressViewModel, sets its
 * IsSelected flag; other data contexts are ignored. The flag is only ever set to true, and losing
 * focus does not clear it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Parent row selected behavior.
    /// </summary>
    public class TextBoxSelectParentRowBehavior : Behavior<TextBox>
    {
        #region Protected Functions
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.GotFocus += AssociatedObject_GotFocus;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.GotFocus -= AssociatedObject_GotFocus;
        }

        #endregion Protected Functions

        #region Private Functions

        /// <summary>
        /// Got focus event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event Args.</param>
        private void AssociatedObject_GotFocus(object sender, RoutedEventArgs e)
        {
            var vm = AssociatedObject.DataContext as AddressViewModel;
            if (vm != null)
            {
                vm.IsSelected = true;
            }
        }

        #endregion Private Functions
    }
}
