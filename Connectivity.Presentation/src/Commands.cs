/*
 * Commands: a delegate command that raises CanExecuteChanged only when asked (no CommandManager),
 * command descriptors (text, symbol, tooltip, the command and its group) and the repositories the
 * application keeps them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Connectivity.Common;

namespace Connectivity.Presentation
{
    public interface IRaiseCanExecuteChanged
    {
        void RaiseCanExecuteChanged();
    }

    public interface INamedCommand
    {
        string Name { get; set; }
    }

    /// <summary>
    /// CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so the owner must call
    /// it after any change that affects CanExecute.
    /// </summary>
    public class DelegateCommand<T> : ICommand, IRaiseCanExecuteChanged, INamedCommand
    {
        private readonly Action<T> mExecute;
        private readonly Func<T, bool> mCanExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            mExecute = execute ?? throw new ArgumentNullException(nameof(execute));
            // A null canExecute means CanExecute is always true.
            mCanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public string Name { get; set; }

        public bool CanExecute(object parameter)
        {
            // A parameter that is not a T is passed on as default(T). For example,
            // DelegateCommand<int> given "5" receives 0.
            return mCanExecute == null || mCanExecute(Cast(parameter));
        }

        public void Execute(object parameter)
        {
            mExecute(Cast(parameter));
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private static T Cast(object parameter)
        {
            return parameter is T value ? value : default(T);
        }
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(o => execute(), canExecute == null ? (Func<object, bool>)null : o => canExecute())
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }
        }
    }

    public static class CommandExtensions
    {
        /// <summary>
        /// This does nothing for commands that do not implement IRaiseCanExecuteChanged.
        /// </summary>
        public static void TryRaiseCanExecuteChanged(this ICommand command)
        {
            (command as IRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
        }

        public static ICommand TrySetCommandName(this ICommand command, string name)
        {
            // Only INamedCommand commands get the name. Any other command is returned unchanged.
            if (command is INamedCommand named)
            {
                named.Name = name;
            }

            return command;
        }
    }

    /// <summary>Describes a command for menus and toolbars; the command itself is looked up by CommandName.</summary>
    public class CommandDescriptor : ViewModel
    {
        /// <summary>
        /// New descriptors start enabled and visible.
        /// </summary>
        private bool mIsEnabled = true;
        private bool mIsVisible = true;
        private bool mIsSelected;
        private object mTag;

        public string Name { get; set; }

        public string CommandName { get; set; }

        /// <summary>The command named CommandName in the application's command repository: what a menu item or button
        /// bound to the descriptor runs.</summary>
        public ICommand Command => ServiceLocator.Current.GetService<ICommandRepository>()?.GetCommand(CommandName);

        public string Text { get; set; }

        public string Symbol { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public int Location { get; set; }

        /// <summary>The shortcut key's name, e.g. "C".</summary>
        public string ShortcutKey { get; set; }

        /// <summary>The shortcut's modifier names, e.g. "Alt, Control".</summary>
        public string ShortcutModifiers { get; set; }

        /// <summary>The descriptors of a sub-menu.</summary>
        public System.Collections.ObjectModel.ObservableCollection<CommandDescriptor> Children { get; } = new System.Collections.ObjectModel.ObservableCollection<CommandDescriptor>();

        /// <summary>What the command runs with, e.g. the device of an add devices menu entry.</summary>
        public object Tag
        {
            get { return mTag; }
            // Tag is compared by reference, so a newly boxed equal value still raises
            // PropertyChanged. The other setters raise it only on an actual change.
            set { if (mTag != value) { mTag = value; OnPropertyChanged(nameof(Tag)); } }
        }

        public bool IsEnabled
        {
            get { return mIsEnabled; }
            set { if (mIsEnabled != value) { mIsEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }
        }

        public bool IsVisible
        {
            get { return mIsVisible; }
            set { if (mIsVisible != value) { mIsVisible = value; OnPropertyChanged(nameof(IsVisible)); } }
        }

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { if (mIsSelected != value) { mIsSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }
    }

    /// <summary>
    /// This type has no members of its own; the type alone marks a separator entry.
    /// </summary>
    public class SeperatorCommandDescriptor : CommandDescriptor
    {
    }

    /// <summary>The application's commands by name.</summary>
    public interface ICommandRepository
    {
        ICommandRepository Register(string name, ICommand command);

        ICommand GetCommand(string name);
    }

    /// <summary>The application's command descriptors by name and by group.</summary>
    public interface ICommandDescriptorRepository
    {
        ICommandDescriptorRepository Register(CommandDescriptor descriptor);

        CommandDescriptor GetDescriptor(string name);

        IEnumerable<CommandDescriptor> GetDescriptorsByGroup(string group);
    }

    public static class CommandRepositoryExtensions
    {
        /// <summary>Runs the named command if it is there and can run.</summary>
        public static void InvokeCommand(this ICommandRepository repository, string name, object parameter = null)
        {
            var command = repository.GetCommand(name);
            // An unknown name or a command that cannot execute is skipped silently, with no
            // exception.
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }

    public class DefaultCommandRepository : ICommandRepository
    {
        /// <summary>
        /// Keys are compared ordinally and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, ICommand> mCommands = new Dictionary<string, ICommand>();

        public ICommandRepository Register(string name, ICommand command)
        {
            lock (mCommands)
            {
                // Registering an existing name replaces the earlier command, and the new command
                // is stamped with the name. A null name throws from the Dictionary.
                mCommands[name] = command.TrySetCommandName(name);
            }

            return this;
        }

        public ICommand GetCommand(string name)
        {
            lock (mCommands)
            {
                // A null name returns null instead of throwing.
                return name != null && mCommands.TryGetValue(name, out var command) ? command : null;
            }
        }
    }

    public class DefaultCommandDescriptorRepository : ICommandDescriptorRepository
    {
        private readonly List<CommandDescriptor> mDescriptors = new List<CommandDescriptor>();

        public ICommandDescriptorRepository Register(CommandDescriptor descriptor)
        {
            lock (mDescriptors)
            {
                // An earlier descriptor with the same Name is removed, and the new one goes to the
                // end. The list keeps registration order.
                mDescriptors.RemoveAll(d => d.Name == descriptor.Name);
                mDescriptors.Add(descriptor);
            }

            return this;
        }

        public CommandDescriptor GetDescriptor(string name)
        {
            lock (mDescriptors)
            {
                // Returns the first descriptor with that Name, or null if there is none.
                return mDescriptors.FirstOrDefault(d => d.Name == name);
            }
        }

        public IEnumerable<CommandDescriptor> GetDescriptorsByGroup(string group)
        {
            lock (mDescriptors)
            {
                // ToList runs inside the lock, so the caller gets a snapshot that later Register
                // calls do not change.
                return mDescriptors.Where(d => d.Group == group).ToList();
            }
        }
    }
}
