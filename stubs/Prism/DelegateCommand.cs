// Stand-in for Prism's Microsoft.Practices.Prism.Commands.DelegateCommand: an ICommand that runs
// the given action when the given predicate (if any) allows it.
using System;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action mExecute;
        private readonly Func<bool> mCanExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            mExecute = execute ?? throw new ArgumentNullException("execute");
            mCanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }

        public bool CanExecute(object parameter)
        {
            return mCanExecute == null || mCanExecute();
        }

        public void Execute(object parameter)
        {
            mExecute();
        }
    }
}
