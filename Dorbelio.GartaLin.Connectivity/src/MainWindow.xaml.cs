/*
 * Main application window, exported through MEF so a composition container can supply it;
 * construction only loads the XAML-defined layout.
 */
using Keysight.Ccl.Wsl.UI;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [Export]
    public partial class MainWindow : WslMainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
