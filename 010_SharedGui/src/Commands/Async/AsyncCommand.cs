/*
 * Runs an async function as a command and exposes each run as a bindable NotifyTaskCompletion in
 * Execution. ExecuteAsync builds a new wrapper per run and awaits it with the token of the shared
 * AsyncCancelCommand. When that wrapper raises Completed, the command forwards it through its own
 * Completed event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SharedGui.Commands.Async
{
    public class AsyncCommand<TResult> : AsyncCommandBase, INotifyPropertyChanged
    {
        private readonly Func<object, CancellationToken, Task<TResult>> _execute;
        private readonly Predicate<object> _canExecute;
        private readonly AsyncCancelCommand _cancelCommand;
        private NotifyTaskCompletion<TResult> _execution;

        /// <summary> Command that is used by Commands, buttons, etc... </summary>
        /// <param name="execute"> The async function that is executed when button is clicked. </param>
        /// <param name="canExecute"> (Optional) Predicate for button to be clickable. </param>
        public AsyncCommand(Func<object, CancellationToken, Task<TResult>> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _cancelCommand = new AsyncCancelCommand();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<NotifyTaskCompletion<TResult>> Completed;

        public NotifyTaskCompletion<TResult> Execution
        {
            get => _execution;
            set
            {
                _execution = value;
                OnPropertyChanged();
            }
        }

        public override bool CanExecute(object parameter)
        {
            return (_canExecute?.Invoke(parameter) ?? true) &&
                   (Execution == null || Execution.IsCompleted);
        }

        public override async Task ExecuteAsync(object parameter)
        {
            _cancelCommand.NotifyCommandStarting();

            // A fresh wrapper has no Task yet, so IsCompleted is false and CanExecute returns
            // false from here until the run finishes.
            Execution = new NotifyTaskCompletion<TResult>(_execute);

            Execution.Completed += Execution_OnCompleted;

            // Makes bound controls query CanExecute again, which now disables them while the run
            // lasts.
            RaiseCanExecuteChanged();

            try
            {
                await Execution.Invoke(parameter, _cancelCommand.Token);
            }
            finally
            {
                // also after a cancelled or failed run, so the button is enabled again
                _cancelCommand.NotifyCommandFinished();

                RaiseCanExecuteChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Detaches from the finished wrapper, then hands it, with its result or error, to
        /// Completed listeners; the wrapper raises Completed after a success, a fault or a
        /// cancellation alike.
        /// </summary>
        private void Execution_OnCompleted(object sender, EventArgs e)
        {
            if (Execution != null)
            {
                Execution.Completed -= Execution_OnCompleted;
            }

            Completed?.Invoke(this, Execution);
        }
    }

    public class AsyncCommand<TParameter, TResult> : AsyncCommand<TResult>
    {
        /// <summary>
        /// Casts the object parameter to TParameter for both delegates; null becomes
        /// default(TParameter), e.g. 0 for int, and a parameter of another type throws
        /// InvalidCastException.
        /// </summary>
        public AsyncCommand(Func<TParameter, CancellationToken, Task<TResult>> execute, Predicate<object> canExecute = null) :
            base(
                (p, t) => execute(p == null ? default(TParameter) : (TParameter) p, t),
                p => canExecute == null || canExecute(p == null ? default(TParameter) : (TParameter) p))
        {
        }
    }
}
