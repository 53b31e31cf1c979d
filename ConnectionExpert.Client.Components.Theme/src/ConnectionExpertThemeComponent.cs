/*
 * Registers a window creator as the container's IThemedWindowCreator. On each call, the creator
 * builds either a new main window wired to the help command from the command repository and to the
 * shortcuts of the registered descriptors, or a plain dialog window.
 */
using ConnectionExpert.Client.Framework;
using Connectivity.Common;
using Connectivity.Presentation;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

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
            var window = new MainWindow() { ShowHelpCommand = command };

            // The shortcuts of the registered "Gear" descriptors (collapse/expand all interfaces) run their commands.
            var descriptors = mServiceProvider.GetService<ICommandDescriptorRepository>().GetDescriptorsByGroup("Gear");
            foreach (var descriptor in descriptors.Where(d => !string.IsNullOrEmpty(d.ShortcutKey)))
            {
                window.InputBindings.Add(new KeyBinding(descriptor.Command, (Key)Enum.Parse(typeof(Key), descriptor.ShortcutKey),
                    (ModifierKeys)Enum.Parse(typeof(ModifierKeys), descriptor.ShortcutModifiers)));
            }

            return window;
        }
        public Window CreateDialogWindow(object parameter)
        {
            return new DialogWindow();
        }
        private IServiceProvider mServiceProvider;
    }
}
