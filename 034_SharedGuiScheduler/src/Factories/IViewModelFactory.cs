/*
 * Builds details view models either empty or from task data. The generic interface narrows the
 * object arguments and base results of the non-generic one to typed ones.
 */
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.Factories;

public interface IViewModelFactory
{
   BaseViewModel CreateEmpty(object args);
   BaseViewModel CreateFromTaskData(object args);
}

public interface IViewModelFactory<out TViewModel, in TArgs> : IViewModelFactory
    where TViewModel : BaseViewModel
{
    new TViewModel CreateEmpty(TArgs args);
    new TViewModel CreateFromTaskData(TArgs args);
}
