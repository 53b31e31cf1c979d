/*
 * The About program's start: builds the about view model with its services (resources, logging,
 * the settings in appsettings.json beside the program, the clipboard) and shows the about window.
 */
using System;
using System.Windows;
using ConnectionExpert.Client;
using ConnectionExpert.Client.Components;
using ConnectionExpert.Client.Framework;
using Connectivity.Common;

namespace ConnectionExpert.IoControlAbout
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json", true).Build();
            var viewModel = new AboutViewModel(new DefaultResourceProvider(new DefaultResourceContainer()), new LoggerFactory(), configuration, new CopyService());
            var window = new MainWindow { DataContext = viewModel, Title = viewModel.ApplicationName };
            return new Application().Run(window);
        }
    }
}
