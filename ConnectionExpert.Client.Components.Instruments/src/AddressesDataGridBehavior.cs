/*
 * Keeps a DataGrid's ItemsSource tied to the DataContext's Addresses property and selects a row
 * when the mouse is released anywhere inside it. Each time an AddressesChagnedEvent is published
 * through the event aggregator, the grid's ItemsSource is rebound to the Addresses path through an
 * AddressesConverter. On mouse-up, the handler climbs the visual tree from the element that was
 * hit to the enclosing cell and then to its row. It then makes that row's data object the grid's
 * SelectedItem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines AddressesDataGrid behavior.
    /// </summary>
    public class AddressesDataGridBehavior : Behavior<DataGrid>
    {
        private SubscriptionToken _addressesChangedToken;

        #region Protected Functions

        /// <summary>
        /// Defines binding behavior.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            //Register the events for Address updates
            _addressesChangedToken = ServiceLocator.Current.GetService<IEventAggregator>().GetEvent<AddressesChagnedEvent>().Subscribe(addresses =>
            {
                // No Source is set, so the path resolves against the grid's DataContext at the
                // time the binding is applied.
                var binding = new Binding("Addresses");
                binding.Converter = new AddressesConverter();
                AssociatedObject.SetBinding(ItemsControl.ItemsSourceProperty, binding);
            });
            AssociatedObject.MouseUp += AssociatedObject_MouseUp;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseUp -= AssociatedObject_MouseUp;
            ServiceLocator.Current.GetService<IEventAggregator>().GetEvent<AddressesChagnedEvent>().Unsubscribe(_addressesChangedToken);
        }

        #endregion Protected Functions
        #region Private Function
        /// <summary>
        /// Handles the MouseUp event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">MouseButtonEventArgs.</param>
        private void AssociatedObject_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element that was hit, such as a TextBlock inside a
            // cell, so the loop climbs parents until it reaches a DataGridCell.
            var dep = (DependencyObject)e.OriginalSource;
            while ((dep != null) && !(dep is DataGridCell))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            // A release outside any cell, such as on a column header or on empty space below the
            // rows, climbs past the root to null and leaves the selection unchanged.
            if (dep == null)
            {
                return;
            }

            if (dep is DataGridCell)
            {
                // The second climb starts at the found cell and stops at the row that hosts it,
                // whose DataContext is the item shown in that row.
                while ((dep != null) && !(dep is DataGridRow))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                var row = dep as DataGridRow;
                AssociatedObject.SelectedItem = row.DataContext;
            }
        }
        #endregion
    }
}
