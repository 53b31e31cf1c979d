/*
 * The client's start: makes the WPF application (so the components merge their themes into it),
 * runs the bootstrapper, then shows the themed main window over the main content host, starting
 * with the instrument list.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ConnectionExpert.Client.Framework;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // UI-thread subscriptions of the event aggregator are posted to this context.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());

            var bootstrapper = new ClientBootstrapper();
            bootstrapper.Run();

            var services = bootstrapper.Builder.ServiceProvider;
            var window = services.GetService<IThemedWindowCreator>().CreateMainWindow(null);
            window.DataContext = services.GetService<IMainContentHost>();
            application.MainWindow = window;

            // The instrument list is the first screen.
            services.GetService<ICommandRepository>()?.InvokeCommand("ShowIntrumentManager");
            (services.GetService<IMainContentHost>().Content as ControlViewModel)?.LoadedCommand.Execute(null);
            return application.Run(window);
        }
    }
}
