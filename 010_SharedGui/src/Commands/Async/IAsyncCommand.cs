/*
 * A command whose execution can be awaited as a Task through ExecuteAsync.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace SharedGui.Commands.Async;

public interface IAsyncCommand : ICommand
{
    Task ExecuteAsync(object parameter);
}
