/*
 * Registers a task processor and its task manager as singletons, also exposing the processor as
 * ITaskProcessor.
 */
using Microsoft.Extensions.DependencyInjection;
using Scheduler.Library.Tasks;
using Scheduler.Service.Tasks;

namespace Scheduler.Service.Tests;

public static class TaskHelper
{
    public static IServiceCollection AddTaskProcessing<TTask, TTaskProcessor, TTaskManager>(this IServiceCollection serviceCollection)
        where TTask : class, ISchedulerTask
        where TTaskProcessor : TaskProcessorBase<TTask, TTaskManager>
        where TTaskManager : TaskManagerBase<TTask>
    {
        serviceCollection.AddSingleton<TTaskProcessor>();
        // Resolving through the concrete registration makes ITaskProcessor return that same
        // instance instead of constructing a second one.
        serviceCollection.AddSingleton<ITaskProcessor>(provider => provider.GetService<TTaskProcessor>()!);
        serviceCollection.AddSingleton<TTaskManager>();
        return serviceCollection;
    }
}
