/*
 * Restricts keyboard input into an alias TextBox to allowed characters and caps its length.
 * PreviewTextInput checks each piece of typed text against a list of forbidden whitespace and
 * quote characters and a whitelist pattern, and drops input once the text is over 255 characters.
 * The space key is blocked separately in PreviewKeyDown. The TextChanged handler repeats the same
 * checks on the whole text after each change.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Input;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines TextBox selected dirty behavior
    /// </summary>
    public class TextBoxSetDirtyBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// The pattern allows ASCII letters, digits, underscore and the listed punctuation; the
        /// anchors and + require every character of a non-empty string to match, so an empty string
        /// fails.
        /// </summary>
        private Regex m_validAliasRegEx = new Regex(@"^[A-Za-z0-9_;'\,\.\/\:\?\>\<\~\!\@\#\$\%\^\&\*\)\(\}\{\]\[\-\+\=\|\\`]+$");
        private string m_lastValidText = string.Empty;
        protected override void OnAttached()
        {
            base.OnAttached();

            m_lastValidText = AssociatedObject.Text;

            AssociatedObject.TextChanged += AssociatedObject_TextChanged;
            AssociatedObject.PreviewTextInput += AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown += AssociatedObject_PreviewKeyDown;
        }

        private void AssociatedObject_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            // A WPF TextBox does not raise PreviewTextInput for the space key, so space is stopped
            // here; marking the key handled keeps the TextBox from inserting it.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }

            
        }

        private void AssociatedObject_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (textBox == null)
            {
                return;
            }

            // e.Text is usually the single typed character, e.g. "a" passes while "é" fails the
            // ASCII-only pattern; marking it handled drops the input before it reaches the box.
            if (!ValidateAliasSyntax(e.Text))
            {
                e.Handled = true;
            }

            // This compares the length before the new input is added; once the text is over 255
            // characters, further typed input is dropped.
            if (textBox.Text.Length > 255)
            {
                e.Handled = true;
            }
        }

        private bool ValidateAliasSyntax(string candidate)
        {
            // These characters are refused before the pattern is tried; '|' also matches the
            // whitelist, so this list is what keeps it out.
            char[] invalidChars = { ' ', '\t', '\r', '\n', '\v', '\f', '\"', '|' };
            if (candidate.IndexOfAny(invalidChars) >= 0)
            {
                return false;
            }

            if (!m_validAliasRegEx.IsMatch(candidate))
            {
                return false;
            }

            return true;
        }

        private void AssociatedObject_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (textBox == null)
            {
                return;
            }

            var text = AssociatedObject.Text;
            
            if ((text.Length > 0 && !ValidateAliasSyntax(text)) || textBox.Text.Length > 256)
            {
                textBox.Text = m_lastValidText;
                textBox.CaretIndex = textBox.Text.Length;
                return;
            }

            m_lastValidText = text;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
            AssociatedObject.PreviewTextInput -= AssociatedObject_PreviewTextInput;
            AssociatedObject.PreviewKeyDown -= AssociatedObject_PreviewKeyDown;
            base.OnDetaching();
        }
    }
}
