// Stand-in for the Actipro WPF 3.5 shared library (ActiproSoftware.Shared.Wpf351): the routed
// event arguments carrying a string property's old and new value, and RadioButtonList, a list box
// whose items are picked one at a time (the stand-in shows them as plain list items).
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows
{
    public class StringPropertyChangedRoutedEventArgs : RoutedEventArgs
    {
        public StringPropertyChangedRoutedEventArgs(RoutedEvent routedEvent, string oldValue, string newValue)
            : base(routedEvent)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; private set; }

        public string NewValue { get; private set; }
    }
}

namespace ActiproSoftware.Windows.Controls
{
    public class RadioButtonList : ListBox
    {
        public RadioButtonList()
        {
            SelectionMode = SelectionMode.Single;
        }
    }
}
