using System;
using System.Threading.Tasks;

namespace SharedGui.Commands.Async
{
    /// <summary>
    /// CanExecuteChanged is raised only through RaiseCanExecuteChanged.
    /// </summary>
    public abstract class AsyncCommandBase : IAsyncCommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary> Checks if button should be clickable. </summary>
        /// <param name="parameter"> The command parameter. </param>
        public abstract bool CanExecute(object parameter);

        /// <summary> Asynchronous execution of the command. </summary>
        /// <param name="parameter"> The command parameter. </param>
        public abstract Task ExecuteAsync(object parameter);

        /// <summary> Asynchronous execution of the command by the UI. </summary>
        /// <param name="parameter"> The command parameter. </param>
        public async void Execute(object parameter)
        {
            // ICommand.Execute returns void, so the task is awaited here. An exception from
            // ExecuteAsync is rethrown on the captured synchronization context, not to the caller.
            await ExecuteAsync(parameter);
        }

        /// <summary> Raises the CanExecuteChanged event. </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
