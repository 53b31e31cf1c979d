/*
 * Extends TextBox with a DefaultMessage dependency property, and wires a button in the template to
 * empty the template's search box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class FilterTextBox : TextBox
    {
        /// <summary>
        /// The default message property
        /// </summary>
        public static readonly DependencyProperty DefaultMessageProperty =
            DependencyProperty.Register("DefaultMessage", typeof(string), typeof(FilterTextBox), new PropertyMetadata(SR.GetString("LabelMessageSearchInstruments")));

        /// <summary>
        /// Gets or sets the default message.
        /// </summary>
        public string DefaultMessage
        {
            get { return (string)GetValue(DefaultMessageProperty); }
            set { SetValue(DefaultMessageProperty, value); }
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // btnClear and txtSearch are looked up by name in the template. If the template lacks
            // either, the corresponding step is silently skipped.
            Button btn = this.Template.FindName("btnClear", this) as Button;
            if (btn != null)
            {
                // The lambda ignores its sender and arguments; it is wrapped in a
                // RoutedEventHandler to match the Click event type.
                Action<object, RoutedEventArgs> handler = (sender, args) =>
                                                               {
                                                                   this.ClearTextSearch();
                                                               };
                btn.Click += new RoutedEventHandler(handler);
            }
        }

        private void ClearTextSearch()
        {
            // Clears the TextBox named txtSearch inside the template rather than calling Clear on
            // this control.
            TextBox filterTextBox = this.Template.FindName("txtSearch", this) as TextBox;
            if (filterTextBox != null)
            {
                filterTextBox.Clear();
            }
        }
    }
}
