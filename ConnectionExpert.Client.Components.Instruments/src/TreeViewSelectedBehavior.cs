/*
 * Copies a TreeView's selected item into the MyInstrumentListViewModel held in the tree's
 * DataContext each time the selection changes. The copy goes only from view to view model; nothing
 * here moves a selection back into the tree. A null DataContext or a null selection leaves the
 * view model's SelectedItem untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines TreeView selected behavior. TreeView.SelectedItem cannot be bound, so
    /// this Behavior passes the selected item to the view model.
    /// </summary>
    public class TreeViewSelectedBehavior : Behavior<TreeView>
    {
        #region Protected Functions

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.SelectedItemChanged += AssociatedObject_SelectedItemChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SelectedItemChanged -= AssociatedObject_SelectedItemChanged;
        }

        /// <summary>
        /// Handles the SelectedItemChanged event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var vm = AssociatedObject.DataContext;
            if (vm != null)
            {
                var viewModel = vm.As<MyInstrumentListViewModel>();
                // A null SelectedItem, for example after the selected node is removed, keeps the
                // view model's previous selection.
                if (AssociatedObject.SelectedItem != null)
                {
                    // In a data-bound tree SelectedItem is the data object rather than its
                    // TreeViewItem, so it can be handed over as a ViewModel.
                    viewModel.SelectedItem = AssociatedObject.SelectedItem.As<ViewModel>();
                }
            }
        }   

        #endregion Protected Functions
    }
}
