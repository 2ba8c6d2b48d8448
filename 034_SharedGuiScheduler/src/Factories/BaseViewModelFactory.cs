/*
 * Gives typed view-model factories an untyped entry point: the object overloads cast their
 * argument to TArgs and forward it to the abstract typed methods, so an argument of another type
 * fails at the cast.
 */
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.Factories;

public abstract class BaseViewModelFactory<TViewModel, TArgs> : IViewModelFactory<TViewModel, TArgs>, IViewModelFactory where TViewModel : BaseViewModel
{
  public abstract TViewModel CreateEmpty(TArgs args);
  public abstract TViewModel CreateFromTaskData(TArgs args);

  BaseViewModel IViewModelFactory.CreateEmpty(object? args)
  {
    var typedArgs = (TArgs)args!;
    return CreateEmpty(typedArgs);
  }

  BaseViewModel IViewModelFactory.CreateFromTaskData(object? args)
  {
    var typedArgs = (TArgs)args!;
    return CreateFromTaskData(typedArgs);
  }
}
