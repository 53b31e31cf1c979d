/*
 * Bindable notification banner whose Visible flag follows its text: setting NotificationText to a
 * non-empty value shows it, and an empty value hides it. The close command clears the text, which
 * hides the banner, then runs the optional CloseAction. The service provider passed in is stored
 * and exposed unchanged.
 */
using Connectivity.Presentation;
using System;
using System.Windows.Input;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class NotificationViewModel : ViewModel
    {
        private ICommand mCloseCommand;
        private string mIcon;
        private bool mVisible;

        private string mNotificationText = string.Empty;
        public NotificationViewModel(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }
        public IServiceProvider ServiceProvider { get; private set; }
        public string NotificationText
        {
            get
            {
                return mNotificationText;
            }
            set
            {
                if (mNotificationText != value)
                {
                    mNotificationText = value;
                    OnPropertyChanged("NotificationText");
                    // Visible is updated only when the text changes, so setting Visible directly
                    // can leave it out of step with the text until the next change.
                    Visible = !string.IsNullOrEmpty(mNotificationText);
                }
            }
        }
        public string Icon
        {
            get
            {
                return mIcon;
            }
            set
            {
                if (mIcon != value)
                {
                    mIcon = value;
                    OnPropertyChanged("Icon");
                }
            }
        }

        public Action CloseAction { get; set; }

        public bool Visible
        {
            get { return mVisible; }

            set
            {
                if (mVisible != value)
                {
                    mVisible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }
        public ICommand CloseCommand
        {
            get
            {
                if (mCloseCommand == null)
                {
                    // Created on first read and cached, so every binding gets the same command
                    // instance.
                    mCloseCommand = new DelegateCommand(() =>
                    {
                        NotificationText = string.Empty;
                        // The text is already cleared and Visible false when CloseAction runs; a
                        // null CloseAction is skipped.
                        CloseAction?.Invoke();
                    });
                    mCloseCommand.TrySetCommandName("NotificationViewModel_CloseCommand");
                }
                return mCloseCommand;
            }
        }
    }
}
