/*
 * IAsyncCommand over an asynchronous action; like RelayCommand, it is requeried through the
 * CommandManager.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace garvafen.ViewModel
{
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Forwards to CommandManager.RequerySuggested, which holds its handlers weakly, so bound
        /// controls query CanExecute again whenever WPF suggests a requery.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute()
        {
            return _canExecute == null || _canExecute();
        }

        /// <summary>
        /// Checks CanExecute again when run, so a call made after the condition turned false does
        /// nothing and returns a completed task.
        /// </summary>
        public async Task ExecuteAsync()
        {
            if (CanExecute())
                await _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        /// <summary>
        /// As async void, an exception from the action is not caught here and is rethrown on the
        /// synchronization context that was current when Execute ran.
        /// </summary>
        async void ICommand.Execute(object parameter)
        {
            await ExecuteAsync();
        }
    }
}
