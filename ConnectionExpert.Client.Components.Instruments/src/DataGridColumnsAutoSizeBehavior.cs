/*
 * Resets every column of a DataGrid to automatic width each time the grid's DataContext changes,
 * so the widths are measured again against the new data instead of keeping sizes taken from the
 * previous content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// DataGrid columns auto-size behavior.
    /// </summary>
    public class DataGridColumnsAutoSizeBehavior : Behavior<DataGrid>
    {
        #region Protecgted Functions
        /// <summary>
        /// Register DataContext changed event.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Only a new DataContext triggers the resize; rows added to or removed from the
            // current items collection do not pass through this handler.
            AssociatedObject.DataContextChanged += AssociatedObject_DataContextChanged;
        }

        #endregion Protecgted Functions

        #region Private Functions

        /// <summary>
        /// Defines DataContext changed event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            foreach (var column in AssociatedObject.Columns)
            {
                // Setting Width to 0 first forces a real value change, because assigning Auto to a
                // column whose width is already Auto raises no change and would leave the width
                // measured for the old rows.
                column.Width = 0;
                column.Width = DataGridLength.Auto;
            }
        }

        #endregion Private Functions
    }
}
