// Stand-in for the vendor skin library's window classes (Keysight.Ccl.Wsl.UI): plain WPF windows
// that take their look from the resources the skin managers merge into the application.
using System.Windows;

namespace Keysight.Ccl.Wsl.UI
{
    public class WslMainWindow : Window
    {
        protected virtual void OnHelpButtonClicked(object sender, RoutedEventArgs e)
        {
        }
    }

    public class WslDialog : Window
    {
        public Rect ScreenWorkingArea => SystemParameters.WorkArea;
    }
}
