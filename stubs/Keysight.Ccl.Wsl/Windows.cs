// Stand-in for the vendor skin library's window classes (Keysight.Ccl.Wsl.UI): plain WPF windows
// that take their look from the resources the skin managers merge into the application.
using System.Windows;

namespace Keysight.Ccl.Wsl.UI
{
    public class WslMainWindow : Window
    {
    }

    public class WslDialog : Window
    {
    }
}
