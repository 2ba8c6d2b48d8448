using System;
using System.Windows.Input;

namespace SharedGui.Commands
{
    public class Command : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary> Basic command for commands, buttons, etc. </summary>
        /// <param name="execute"> Action that is executed when button is clicked. </param>
        /// <param name="canExecute"> (Optional) Predicate for button to be clickable. </param>
        public Command(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary> Event invoked before _execute. </summary>
        public event EventHandler Executing;

        /// <summary> Event invoked after _execute. </summary>
        public event EventHandler Executed;

        /// <summary>
        /// Without a predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        /// <summary>
        /// Executing and Executed bracket the action; if the action throws, Executed is not raised.
        /// </summary>
        public void Execute(object parameter)
        {
            Executing?.Invoke(this, EventArgs.Empty);

            _execute(parameter);

            Executed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary> Raises events that Commands, buttons, etc use to determine if button is clickable. </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary> Generic parameter version of the basic command. </summary>
    public class Command<T> : Command
    {
        /// <summary>
        /// A null parameter becomes default(T) before the cast, so a value-type T gets its default;
        /// a parameter of another type throws InvalidCastException.
        /// </summary>
        public Command(Action<T> execute, Predicate<T> canExecute = null) : base(
            p => execute(p == null ? default(T) : (T) p),
            p => canExecute == null || canExecute(p == null ? default(T) : (T) p))
        {
        }
    }
}
