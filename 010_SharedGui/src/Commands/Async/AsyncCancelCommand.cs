using System;
using System.Threading;
using System.Windows.Input;

namespace SharedGui.Commands.Async
{
    /// <summary>
    /// Cancels the run of an <see cref="AsyncCommand{TResult}"/>: each run gets a fresh token, and the command can
    /// execute only while a run is going and hasn't been cancelled yet.
    /// </summary>
    public sealed class AsyncCancelCommand : ICommand
    {
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _commandExecuting;

        public event EventHandler CanExecuteChanged;

        /// <summary> Token of the current run. </summary>
        public CancellationToken Token => _cts.Token;

        public void NotifyCommandStarting()
        {
            _commandExecuting = true;
            if (!_cts.IsCancellationRequested)
                return;
            _cts = new CancellationTokenSource();
            RaiseCanExecuteChanged();
        }

        public void NotifyCommandFinished()
        {
            _commandExecuting = false;
            RaiseCanExecuteChanged();
        }

        public bool CanExecute(object parameter) => _commandExecuting && !_cts.IsCancellationRequested;

        public void Execute(object parameter)
        {
            _cts.Cancel();
            RaiseCanExecuteChanged();
        }

        private void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
