using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SharedGui.Commands.Async
{
    /// <summary>
    /// Wraps one run of an async function as bindable properties. Task stays null until Invoke sets
    /// it.
    /// </summary>
    public class NotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        /// <summary> Wrapper for Task. </summary>
        /// <param name="execute"> The async function. </param>
        public NotifyTaskCompletion(Func<object, CancellationToken, Task<TResult>> execute)
        {
            _execute = execute;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> Event invoked when task ends. </summary>
        public event EventHandler Completed;

        /// <summary> Task that this class surrounds. </summary>
        public Task<TResult> Task { get; private set; }

        /// <summary> Result of the task. </summary>
        public TResult Result
        {
            // Default unless the task ran to completion, so reading Result never blocks or throws.
            get => Task is {Status: TaskStatus.RanToCompletion}
                ? Task.Result
                : default;
        }

        /// <summary> Current status of the task. </summary>
        public TaskStatus Status => Task?.Status ?? TaskStatus.WaitingToRun;

        /// <summary> Is task complete? </summary>
        public bool IsCompleted => Task?.IsCompleted ?? false;

        /// <summary> Is task not complete? </summary>
        public bool IsNotCompleted => !(Task?.IsCompleted ?? false);

        /// <summary> Did task end successfully? </summary>
        public bool IsSuccessfullyCompleted => Task?.Status == TaskStatus.RanToCompletion;

        /// <summary> Did task end cancel? </summary>
        public bool IsCanceled => Task?.IsCanceled ?? false;

        /// <summary> Did task fault? </summary>
        public bool IsFaulted => Task?.IsFaulted ?? false;

        /// <summary> Exception of the async function. </summary>
        public AggregateException Exception => Task?.Exception;

        /// <summary> Inner exception of the task. </summary>
        public Exception InnerException => Exception?.InnerException;

        /// <summary> Error message. </summary>
        public string ErrorMessage => InnerException?.Message;

        /// <summary> Exectes <see cref="_execute"/> and waits for a result. </summary>
        /// <param name="parameter"> The command parameter. </param>
        public async Task Invoke(object parameter, CancellationToken token)
        {
            try
            {
                // If _execute throws before returning a task, Task keeps its previous value and
                // the exception passes on after the finally.
                Task = _execute(parameter, token);

                // Awaiting rethrows a fault or cancellation to the caller, but the finally still
                // notifies.
                await Task;
            }
            finally
            {
                // Runs on success, fault and cancellation alike; bindings are refreshed before
                // Completed handlers run.
                Refresh();
                RaiseOnCompleted();
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RaiseOnCompleted() => Completed?.Invoke(this, EventArgs.Empty);

        /// <summary> Raise INotifyPropertyChanged event for XAML. </summary>
        private void Refresh()
        {
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsNotCompleted));

            // Only the properties for the actual outcome are notified; for example, a cancelled
            // task raises IsCanceled but not Result or ErrorMessage.
            if (Task?.IsCanceled ?? false)
            {
                OnPropertyChanged(nameof(IsCanceled));
            }
            else if (Task?.IsFaulted ?? false)
            {
                OnPropertyChanged(nameof(IsFaulted));
                OnPropertyChanged(nameof(Exception));
                OnPropertyChanged(nameof(InnerException));
                OnPropertyChanged(nameof(ErrorMessage));
            }
            else
            {
                OnPropertyChanged(nameof(IsSuccessfullyCompleted));
                OnPropertyChanged(nameof(Result));
            }
        }

        private readonly Func<object, CancellationToken, Task<TResult>> _execute;
    }
}
