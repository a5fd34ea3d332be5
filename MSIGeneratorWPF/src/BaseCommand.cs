using System;
using System.Windows.Input;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The command behind the wrappers' buttons and menu items: it runs the given action with the
    /// command parameter, and asks the given predicate, if any, whether it can run.
    /// </summary>
    public class BaseCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public BaseCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public BaseCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Raised whenever WPF re-checks its commands (focus or input changes).
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
