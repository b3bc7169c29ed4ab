/*
 * Implements ICommand by delegating to actions the caller supplies. The generic form casts its
 * parameter to T, and the parameterless form ignores its parameter. Both forward CanExecuteChanged
 * subscriptions to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
 * triggers rather than only on explicit calls.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;


namespace garvafen.ViewModel
{
    [DebuggerStepThrough]
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> execute;
        readonly Predicate<T> canExecute;

        /// <summary>
        /// A null predicate makes the command always executable, while a null action is rejected
        /// here rather than failing later in Execute.
        /// </summary>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // The cast throws when the parameter isn't a T, and a null parameter also throws when
            // T is a value type.
            return canExecute == null || canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }
}

namespace garvafen.ViewModel
{
    /// <summary>
    /// The parameterless form of RelayCommand&lt;T&gt;.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action execute;
        readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
