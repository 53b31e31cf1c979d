/*
 * Attached behavior that filters keyboard text typed into a ComboBox. It runs on PreviewTextInput,
 * before the text reaches the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class SiclIdValidateBehavior : Behavior<ComboBox>
    {
        public SiclIdValidateBehavior()
        {
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewTextInput += new TextCompositionEventHandler(AssociatedObject_PreviewTextInput);
        }

        protected override void OnDetaching()
        {
            // A new delegate instance still unsubscribes, because delegate equality compares
            // target and method.
            AssociatedObject.PreviewTextInput -= new TextCompositionEventHandler(AssociatedObject_PreviewTextInput);
            base.OnDetaching();
        }

        private void AssociatedObject_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var currentInput = AssociatedObject.Text;
            var newInput = e.Text;
            
            // Each typed chunk may contain only ASCII letters, digits, underscore or hyphen. Once
            // the current text holds 31 or more characters, all further typed input is rejected. A
            // 30-character text therefore accepts one more character and then blocks.
            Regex regex = new Regex(@"^[a-zA-Z0-9_-][a-zA-Z0-9_-]*$");
            if (!regex.IsMatch(newInput)
                || (!string.IsNullOrEmpty(currentInput) && currentInput.Length >= 31))
            {
                e.Handled = true;
            }
        }
    }
}
