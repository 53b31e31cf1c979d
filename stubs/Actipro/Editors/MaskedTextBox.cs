// Stand-in for the Actipro WPF 3.5 editors library (ActiproSoftware.Editors.Wpf351): MaskedTextBox,
// an edit box whose string Text raises the routed TextChanged event with the old and new text.
// The stand-in applies no input mask. The XAML namespace URI of the real library maps here too.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using ActiproSoftware.Windows;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors")]

namespace ActiproSoftware.Windows.Controls.Editors
{
    public class MaskedTextBox : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(MaskedTextBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent(
            "TextChanged", RoutingStrategy.Bubble, typeof(System.EventHandler<StringPropertyChangedRoutedEventArgs>), typeof(MaskedTextBox));

        public MaskedTextBox()
        {
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            Content = box;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public event System.EventHandler<StringPropertyChangedRoutedEventArgs> TextChanged
        {
            add { AddHandler(TextChangedEvent, value); }
            remove { RemoveHandler(TextChangedEvent, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MaskedTextBox)d).RaiseEvent(new StringPropertyChangedRoutedEventArgs(TextChangedEvent, (string)e.OldValue, (string)e.NewValue));
        }
    }
}
