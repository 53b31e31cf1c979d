/*
 * Registers a window creator as the container's IThemedWindowCreator. On each call, the creator
 * builds either a new main window wired to the help command from the command repository, or a
 * plain dialog window.
 */
using ConnectionExpert.Client.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using System;
using System.Windows;

namespace ConnectionExpert.Client.Components.Theme
{
    public sealed class ThemeComponent : ClientComponent
    {
        public override void Configure(IExtensionBuilder builder)
        {
            base.Configure(builder);
        }
        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            // TryAddSingleton keeps any IThemedWindowCreator that is already registered, so one
            // creator instance serves the container.
            services.TryAddSingleton<IThemedWindowCreator, ThemedWindowCreator>();
        }

    }
    public class ThemedWindowCreator : IThemedWindowCreator
    {
        public ThemedWindowCreator(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }
        public Window CreateMainWindow(object parameter)
        {
            // The repository is resolved and the command looked up again on every call, and the
            // command is then set on the new window.
            var command = mServiceProvider.GetService<ICommandRepository>().GetCommand("ShotHelp");
            return new MainWindow() { ShowHelpCommand = command };
        }
        public Window CreateDialogWindow(object parameter)
        {
            return new DialogWindow();
        }
        private IServiceProvider mServiceProvider;
    }
}
