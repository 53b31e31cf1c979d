/*
 * Copies a TextBox's WPF validation state into its DataContext on every text change. When the
 * DataContext implements INotifyValidation, HasError is taken from Validation.GetHasError.
 * ErrorMessage then gets the text of the first error, or is cleared when there is none, so the
 * view model can show the result of the box's binding validation.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines TextBox validation behavior.
    /// </summary>
    public class TextBoxValidationBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.TextChanged += AssociatedObject_TextChanged;
        }

        /// <summary>
        /// TextChanged event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The state comes from the validation rules on this TextBox's bindings, so without any
            // validating binding HasError stays false and ErrorMessage is cleared on each change.
            var hasError = Validation.GetHasError(AssociatedObject);
            var dataContext = AssociatedObject.DataContext as INotifyValidation;
            if (dataContext != null)
            {
                dataContext.HasError = hasError;
                if (hasError)
                {
                    var error = Validation.GetErrors(AssociatedObject).FirstOrDefault();
                    // When HasError is true but no error object is found, ErrorMessage keeps its
                    // earlier value.
                    if (error != null)
                    {
                        dataContext.ErrorMessage = error.ErrorContent.ToString();
                    }
                }
                else
                {
                    dataContext.ErrorMessage = string.Empty;
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
        }
    }
}
