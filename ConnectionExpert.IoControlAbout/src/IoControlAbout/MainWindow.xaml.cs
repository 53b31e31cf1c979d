/*
 * Window code-behind that applies the UX skin and colour scheme after loading its markup. OK
 * closes the window, and Copy uses the view model's command.
 */
using ConnectionExpert.Client;
using Keysight.Ccl.Wsl.UI;
using System.Windows;

namespace ConnectionExpert.IoControlAbout
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            UXManager.Initialize();

            UXManager.Skin = "Bistra";
            UXManager.ColorScheme = "Light";
        }

        private AboutViewModel Data => DataContext as AboutViewModel;

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void copyButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when DataContext is not an AboutViewModel. The argument passed is
            // ignored.
            Data?.CopyCommand.Execute(new object());
        }
    }
}
