/*
 * Reacts to size changes of a TextBlock by recomputing its text from the value captured when the
 * behavior was attached. The current ActualWidth is turned into a character budget using a fixed
 * per-character width. The captured text is then split into non-empty lines, and each line is
 * processed against that budget.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// TextBlock resize behavior.
    /// </summary>
    public class TextBlockResizeBehavior : Behavior<TextBlock>
    {
        /// <summary>
        /// Storage the original text.
        /// </summary>
        private string mOriginal = string.Empty;

        /// <summary>
        /// The length of single chinese charactor.
        /// </summary>
        private const double SingleCharacterSize = 7.5;

        /// <summary>
        /// The sufix string.
        /// </summary>
        private const string Suffix = "...";

        /// <summary>
        /// Registers the SizeChanged event.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Text is read only once, here, and later changes from bindings or code are never seen
            // by the resize handler, which always starts from this captured value.
            mOriginal = AssociatedObject.Text;
            AssociatedObject.SizeChanged += AssociatedObject_SizeChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.SizeChanged -= AssociatedObject_SizeChanged;
        }

        #region Private Functions

        /// <summary>
        /// Trims the text by the specified width.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The width becomes a character budget by truncating width / 7.5, e.g. an ActualWidth
            // of 100 gives 13 characters and any width under 7.5 gives 0.
            var width = AssociatedObject.ActualWidth;

            // this only works for Chinese which character size is 8.
            // Use the harcoded formalae as 8 characters = ~ 62 width units
            var length = (int)(width / SingleCharacterSize);
            // Splitting on each character of Environment.NewLine ('\r' and '\n' on Windows) leaves
            // an empty piece between the two halves of every line break, which the Where filter
            // drops along with blank lines, e.g. "ab\r\ncd" becomes "ab" and "cd".
            var originals = mOriginal.Split(System.Environment.NewLine.ToArray()).Where(line=> !string.IsNullOrEmpty(line));
            var sb = new System.Text.StringBuilder();
            originals.ForEach(line =>
            {
                if (!string.IsNullOrEmpty(line))
                {
                    sb.Append(line.FormulateText(length));
                    sb.Append(System.Environment.NewLine);
                }
            }
            );
            // TrimEnd with an empty char array trims trailing white space, which includes the line
            // breaks appended in the loop.
            AssociatedObject.Text = sb.ToString().TrimEnd(new char[] { });
        }

        #endregion Private Functions
    }
}
