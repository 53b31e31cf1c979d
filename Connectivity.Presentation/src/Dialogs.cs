/*
 * Dialogs: a dialog view model wraps a content view model with a title, its buttons (commands)
 * and what runs when the dialog completes or closes; a visualizer shows it in a modal window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Connectivity.Presentation
{
    /// <summary>How a dialog was completed (which button was pressed).</summary>
    public class DialogCompletedEventArgs : EventArgs
    {
        public DialogCompletedEventArgs(bool accepted, bool applied = false)
        {
            Accepted = accepted;
            Applied = applied;
        }

        public bool Accepted { get; }

        public bool Applied { get; }
    }

    /// <summary>The closing of a dialog window, telling whether it closes through its accept button.</summary>
    public class DialogClosingEventArgs : CancelEventArgs
    {
        public DialogClosingEventArgs(bool accepted)
        {
            Accepted = accepted;
        }

        public bool Accepted { get; }
    }

    public static class DialogEventArgsExtensions
    {
        public static bool IsAccept(this CancelEventArgs args)
        {
            return args is DialogClosingEventArgs closing && closing.Accepted;
        }
    }

    /// <summary>One button of a dialog.</summary>
    public class DialogButton
    {
        public string Text { get; set; }

        public ICommand Command { get; set; }

        public bool IsDefault { get; set; }

        public bool IsCancel { get; set; }
    }

    public class DialogViewModel : ViewModel
    {
        private readonly List<DialogButton> mButtons = new List<DialogButton>();

        public object Content { get; set; }

        public string Title { get; set; }

        public IList<DialogButton> Buttons
        {
            get { return mButtons; }
        }

        /// <summary>Runs before the window closes; it may cancel the closing.</summary>
        public Action<CancelEventArgs> ClosingAction { get; set; }

        /// <summary>Set by the visualizer: closes the window with the given result.</summary>
        public Action<bool> CloseRequested { get; set; }

        public static DialogViewModel ForCloseDialog(object content, string title, string closeText,
            Action<DialogCompletedEventArgs> onCompleted, Func<bool> canClose, Action<CancelEventArgs> closingAction = null)
        {
            var model = new DialogViewModel { Content = content, Title = title, ClosingAction = closingAction };
            model.AddButton(closeText, true, true, () => onCompleted?.Invoke(new DialogCompletedEventArgs(true)), canClose, true);
            return model;
        }

        public static DialogViewModel ForOkCancelDialog(object content, string title, string okText, string cancelText,
            Action<DialogCompletedEventArgs> onAccept, Func<bool> canAccept, Action onCancel, Func<bool> canCancel,
            Action<CancelEventArgs> closingAction = null)
        {
            var model = new DialogViewModel { Content = content, Title = title, ClosingAction = closingAction };
            model.AddButton(okText, true, false, () => onAccept?.Invoke(new DialogCompletedEventArgs(true)), canAccept, true);
            model.AddButton(cancelText, false, true, () => onCancel?.Invoke(), canCancel, false);
            return model;
        }

        public static DialogViewModel ForOkCancelApplyDialog(object content, string title, string okText, string cancelText, string applyText,
            Action<DialogCompletedEventArgs> onAccept, Func<bool> canAccept, Action onCancel, Func<bool> canCancel,
            Action onApply, Func<bool> canApply, Action<CancelEventArgs> closingAction = null)
        {
            var model = ForOkCancelDialog(content, title, okText, cancelText, onAccept, canAccept, onCancel, canCancel, closingAction);
            model.mButtons.Add(new DialogButton
            {
                Text = applyText,
                Command = new DelegateCommand(() => onApply?.Invoke(), canApply)
            });
            return model;
        }

        /// <summary>Asks every button's command to re-evaluate whether it can run.</summary>
        public void TryUpdateCommands()
        {
            mButtons.ForEach(b => b.Command.TryRaiseCanExecuteChanged());
        }

        private void AddButton(string text, bool isDefault, bool isCancel, Action action, Func<bool> canRun, bool accepted)
        {
            mButtons.Add(new DialogButton
            {
                Text = text,
                IsDefault = isDefault,
                IsCancel = isCancel,
                Command = new DelegateCommand(() =>
                {
                    var closing = new DialogClosingEventArgs(accepted);
                    ClosingAction?.Invoke(closing);
                    if (closing.Cancel)
                    {
                        return;
                    }

                    action();
                    CloseRequested?.Invoke(accepted);
                }, canRun)
            });
        }
    }

    /// <summary>Shows dialog view models in modal windows.</summary>
    public interface IDialogVisualizer
    {
        /// <summary>Shows the dialog; configure gets the window before it opens.</summary>
        bool? ShowDialog(DialogViewModel model, Action<object> configure = null);
    }

    public static class DialogVisualizerExtensions
    {
        public static bool? ShowDialogWithClose(this IDialogVisualizer visualizer, object content, string title,
            Action<DialogCompletedEventArgs> onCompleted, Func<bool> canClose, Action<object> configure, string closeText,
            Action<CancelEventArgs> closingAction)
        {
            return visualizer.ShowDialog(DialogViewModel.ForCloseDialog(content, title, closeText, onCompleted, canClose, closingAction), configure);
        }
    }
}
