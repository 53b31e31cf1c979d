/*
 * Shows an alias manager view model in an OK/Cancel/Apply dialog. The dialog's commands delegate
 * to the view model's Accept, Cancel and Apply methods and their matching Can checks. A
 * StatusChanged handler re-evaluates those commands while the dialog is shown. The window's size
 * limits are clamped when the visualizer supplies a WPF Window.
 */
using System;
using System.Windows;
using ConnectionExpert.Client.Framework;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class SettingsExtensions
    {
        public static void ShowInDialog(this AliasManagerViewModel viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException("viewModel");

            var resourceProvider = viewModel.ServiceProvider.GetService<IResourceProvider>();
            var visualizer = viewModel.ServiceProvider.GetService<IDialogVisualizer>();
            var model = DialogViewModel.ForOkCancelApplyDialog(viewModel,
                SR.GetString("LabelHeaderAliasManager"), SR.GetString("LabelOK"),
                SR.GetString("LabelCancel"), SR.GetString("LabelApply"), args => viewModel.Accept(args),
                () => viewModel.CanAccept(), () => viewModel.Cancel(), () => viewModel.CanCancel(),
                () => viewModel.Apply(), () => viewModel.CanApply(), viewModel.ClosingAction);

            // Each StatusChanged event asks the dialog model to refresh the states of its
            // commands.
            EventHandler handler = (sender, e) => model.TryUpdateCommands();
            viewModel.StatusChanged += handler;

            visualizer.ShowDialog(model, window =>
            {
                var wnd = window as Window;
                // Window objects that are not WPF windows keep their own size limits.
                if (wnd == null)
                    return;

                wnd.MinWidth = 800;
                wnd.MinHeight = 500;
                wnd.MaxWidth = 900;
                wnd.MaxHeight = 800;
            });

            // Detached once ShowDialog returns, so the view model no longer holds a reference to
            // this dialog model through the handler.
            viewModel.StatusChanged -= handler;
        }
    }
}
