/*
 * Shows an instrument or interface editor in an OK/Cancel dialog of the given size; the dialog's
 * buttons follow the editor's CanAccept/CanCancel as its status changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ConnectionExpert.Client.Framework;
using Connectivity.Common;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.InstrumentShared
{
    /// <summary>
    /// Wraps an editor in an OK/Cancel dialog whose commands follow the editor's state while the
    /// dialog is open.
    /// </summary>
    public static class InstrumentEditViewModelDialogs
    {
        public static void ShowInDialog(this InstrumentEditViewModel viewModel, double width, double height)
        {
            // Uses the editor itself as the dialog's content, with no closing action.
            viewModel.ShowInDialog(viewModel, null, width, height);
        }

        public static void ShowInDialog(this InstrumentEditViewModel viewModel, Action<CancelEventArgs> closingAction, double width, double height)
        {
            // The closing action receives the dialog's CancelEventArgs.
            viewModel.ShowInDialog(viewModel, closingAction, width, height);
        }

        /// <summary>Shows the content (the editor's view or the editor itself) in a dialog run by the editor.</summary>
        public static void ShowInDialog(this InstrumentEditViewModel viewModel, object content, double width, double height)
        {
            viewModel.ShowInDialog(content, null, width, height);
        }

        /// <summary>
        /// Runs all three public overloads. The editor's Accept and Cancel back the OK and Cancel
        /// buttons, and CanAccept and CanCancel enable them.
        /// </summary>
        private static void ShowInDialog(this InstrumentEditViewModel viewModel, object content, Action<CancelEventArgs> closingAction, double width, double height)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            // Without a resource provider, or without a resource entry, the buttons fall back to
            // "OK" and "Cancel".
            var resources = viewModel.ServiceProvider.GetService<IResourceProvider>();
            var visualizer = viewModel.ServiceProvider.GetService<IDialogVisualizer>();
            var dialog = DialogViewModel.ForOkCancelDialog(content, viewModel.Header,
                resources?.GetString("LabelOK") ?? "OK", resources?.GetString("LabelCancel") ?? "Cancel",
                viewModel.Accept, viewModel.CanAccept, viewModel.Cancel, viewModel.CanCancel, closingAction);
            // The handlers are kept in locals so the same instances can be removed in the finally
            // block.
            EventHandler update = (sender, e) => dialog.TryUpdateCommands();
            PropertyChangedEventHandler changed = (sender, e) => dialog.TryUpdateCommands();
            // Both the status event and any property change re-evaluate CanAccept and CanCancel,
            // so the buttons enable as the editor's state changes.
            viewModel.StatusChanged += update;
            viewModel.PropertyChanged += changed;
            try
            {
                // The callback sizes the window only when the visualizer hands over a WPF Window.
                visualizer.ShowDialog(dialog, window =>
                {
                    if (window is Window wnd)
                    {
                        wnd.Width = width;
                        wnd.Height = height;
                    }
                });
            }
            finally
            {
                // Removing the handlers in finally, even when ShowDialog throws, stops the editor
                // from updating a closed dialog and keeping it referenced.
                viewModel.StatusChanged -= update;
                viewModel.PropertyChanged -= changed;
            }
        }
    }
}
