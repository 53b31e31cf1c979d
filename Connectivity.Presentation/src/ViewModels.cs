/*
 * View-model bases: change notification, and a control's load/unload life cycle bound to its
 * Loaded/Unloaded commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace Connectivity.Presentation
{
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A view model of a control: the view runs LoadedCommand/UnloadedCommand.</summary>
    public abstract class ControlViewModel : ViewModel
    {
        private ICommand mLoadedCommand;
        private ICommand mUnloadedCommand;

        public ICommand LoadedCommand
        {
            get { return mLoadedCommand ?? (mLoadedCommand = new DelegateCommand(OnLoad)); }
        }

        public ICommand UnloadedCommand
        {
            get { return mUnloadedCommand ?? (mUnloadedCommand = new DelegateCommand(OnUnload)); }
        }

        public bool IsLoaded { get; private set; }

        /// <summary>Values handed to the view model by whoever shows it.</summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>The value under the name in Properties, or the default value when it is absent or of another type.</summary>
        public T TryGetPropertyValue<T>(string name)
        {
            return name != null && Properties.TryGetValue(name, out var value) && value is T result ? result : default(T);
        }

        protected virtual void OnLoad()
        {
            IsLoaded = true;
        }

        protected virtual void OnUnload()
        {
            IsLoaded = false;
        }
    }

    /// <summary>A view model shown in a dialog with OK/Cancel/Apply.</summary>
    public interface ISubmitableViewModel
    {
        bool CanAccept();

        void Accept(DialogCompletedEventArgs args);

        bool CanCancel();

        void Cancel();
    }

    public interface IHelpProvider
    {
        string GetHelpTopic();
    }
}
