/*
 * Extends ICommand with an awaitable parameterless execute, a parameterless CanExecute and a
 * manual change notification.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace garvafen.ViewModel
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
        bool CanExecute();
        void RaiseCanExecuteChanged();
    }
}
