/*
 * Marks the InterfaceViewModel behind a ToggleButton as selected whenever the button is clicked.
 * The handler reads the button's DataContext and, when it converts to an InterfaceViewModel, sets
 * IsSelected to true. The button's IsChecked state is not consulted, so a click that unchecks the
 * button still sets the flag to true.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;
using Connectivity.Common;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines ToggleButton Behavior.
    /// </summary>
    public class ToggleButtonBehavior : Behavior<ToggleButton>
    {
        #region Protected Functions

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Click += AssociatedObject_Click;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Click -= AssociatedObject_Click;
        }

        /// <summary>
        /// Handles the Click event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            // The ?. operator stops at a null DataContext, so clicking a button without data does
            // nothing.
            var datacontext = AssociatedObject.DataContext?.As<InterfaceViewModel>();
            if (datacontext != null)
            {
                datacontext.IsSelected = true;
            }
        }

        #endregion Protected Functions
    }
}
