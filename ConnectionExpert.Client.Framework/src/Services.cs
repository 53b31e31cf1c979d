/*
 * The client's shared services: resources gathered from every component, the busy indicator,
 * the clipboard, notification messages, the main content area, themed windows, settings forms.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows;
using ConnectionExpert.DataContracts;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Framework
{
    /// <summary>The resource managers of the client's components.</summary>
    public interface IResourceContainer
    {
        /// <summary>
        /// Returns a copy taken under the lock, so later registrations do not show up in a sequence
        /// already handed out.
        /// </summary>
        IEnumerable<ResourceManager> Resources { get; }

        void Register(ResourceManager resourceManager);
    }

    public class DefaultResourceContainer : IResourceContainer
    {
        /// <summary>
        /// Every read and write takes a lock on this list.
        /// </summary>
        private readonly List<ResourceManager> mResources = new List<ResourceManager>();

        public IEnumerable<ResourceManager> Resources
        {
            get
            {
                lock (mResources)
                {
                    // The copy lets callers enumerate without holding the lock while other threads
                    // register.
                    return mResources.ToArray();
                }
            }
        }

        public void Register(ResourceManager resourceManager)
        {
            lock (mResources)
            {
                // Null is ignored, and a manager already in the list is not added twice, so each
                // manager is searched at most once.
                if (resourceManager != null && !mResources.Contains(resourceManager))
                {
                    mResources.Add(resourceManager);
                }
            }
        }
    }

    /// <summary>Looks resources up by name in the registered resource managers.</summary>
    public interface IResourceProvider
    {
        object GetObject(string name, CultureInfo culture);

        Stream GetStream(string name, CultureInfo culture);

        string GetString(string name, CultureInfo culture);
    }

    public static class ResourceContainerExtensions
    {
        public static string GetString(this IResourceProvider provider, string name)
        {
            // Uses the current UI culture, so lookups follow the user's display language.
            return provider.GetString(name, CultureInfo.CurrentUICulture);
        }

        public static object GetObject(this IResourceProvider provider, string name)
        {
            return provider.GetObject(name, CultureInfo.CurrentUICulture);
        }
    }

    /// <summary>Shows a busy indicator with a status text over the client.</summary>
    public interface IBusyIndicateService
    {
        string Status { get; set; }

        bool IsBusy { get; }

        void Show();

        void Hide();
    }

    /// <summary>
    /// Counts nested Show and Hide calls, so the indicator stays up until every Show is matched by
    /// a Hide.
    /// </summary>
    public class DefaultBusyIndicateService : ViewModel, IBusyIndicateService
    {
        private string mStatus;
        /// <summary>
        /// Holds the number of Show calls not yet matched by a Hide; it is never negative.
        /// </summary>
        private int mCount;

        public string Status
        {
            get { return mStatus; }
            set { mStatus = value; OnPropertyChanged(nameof(Status)); }
        }

        public bool IsBusy
        {
            get { return mCount > 0; }
        }

        public void Show()
        {
            // For example, Show, Show, Hide leaves the count at 1, so IsBusy stays true.
            mCount++;
            OnPropertyChanged(nameof(IsBusy));
        }

        public void Hide()
        {
            // A Hide with no Show outstanding leaves the count at zero instead of going negative.
            if (mCount > 0)
            {
                mCount--;
            }

            if (mCount == 0)
            {
                // The status text is cleared only when the last Show is matched, so an outer
                // operation's text survives while inner ones finish.
                Status = string.Empty;
            }

            // Raised on every Hide, even when IsBusy has not changed.
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    public interface ICopyService
    {
        void CopyText(string text);
    }

    public interface INotificationMessageRepository
    {
        ObservableCollection<NotificationMessage> Messages { get; }

        void Add(NotificationMessage message);
    }

    public class DefaultNotificationMessageRepository : INotificationMessageRepository
    {
        public ObservableCollection<NotificationMessage> Messages { get; } = new ObservableCollection<NotificationMessage>();

        public void Add(NotificationMessage message)
        {
            // Null messages are dropped, so bound views never see a null entry.
            if (message != null)
            {
                Messages.Add(message);
            }
        }
    }

    /// <summary>The main area of the client's window.</summary>
    public interface IMainContentHost
    {
        object Content { get; set; }
    }

    public class DefaultMainContentHost : ViewModel, IMainContentHost
    {
        private object mContent;

        public object Content
        {
            get { return mContent; }
            // Raises the change on every set, even when the same content is assigned again.
            set { mContent = value; OnPropertyChanged(nameof(Content)); }
        }
    }

    /// <summary>Makes the client's main window and its dialog windows in the current theme.</summary>
    public interface IThemedWindowCreator
    {
        Window CreateMainWindow(object parameter);

        Window CreateDialogWindow(object parameter);
    }

    /// <summary>A form of the client's settings dialog.</summary>
    public interface ISettingForm
    {
    }
}
