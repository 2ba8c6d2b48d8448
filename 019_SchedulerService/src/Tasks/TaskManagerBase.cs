/*
 * Generic base for managers of scheduler tasks of type TTask that read and change task definitions
 * and task runs through CacheMasterWorker, and use ISchedulerService to cancel running work. Every
 * cache call is given the one Context built in the constructor, and protos are turned into TTask
 * with TaskConverter.ParseProtoAs. Changes are sent as definition or run events with Delete,
 * Modify or Update operations. Scheduling enqueues an UpcomingTask and then finds the new run as
 * the latest run of that task id. The Wait methods give WaitHelper.WaitAsync a check that returns
 * Failed with a message until a condition holds, then read the run again to return it.
 */
using amazon.lib;
using Nito.AsyncEx;
using Scheduler.Library.Cache;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using Scheduler.Service.Cache;
using Scheduler.Service.Hosting;
using Scheduler.Service.Hosting.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.Utility;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using DorviLin;
using static DorviLin.RPC;
using static vim.AppOp.ResourceGuard;
using System.Collections.Immutable;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Result = DorviLin.RPC.Result;
using LogHelper = Scheduler.Service.Hosting.Logging.LogHelper;
using System.Drawing;
using Scheduler.Library.Wrappers;
using static ralveto.Utility.WaitHelper;
using static Scheduler.Library.Cache.AbstractCacheWorker;

namespace Scheduler.Service.Tasks;

/// <summary>
/// Constrained to reference types implementing ISchedulerTask, so null can mean "not found" in the
/// Try methods and the Clone and ToProto calls are available.
/// </summary>
public abstract class TaskManagerBase<TTask> : ITaskManager<TTask> where TTask : class, ISchedulerTask
{
    /// <summary>
    /// Created once per instance and passed to every CacheMasterWorker call, so all of them share
    /// its name and cancellation token.
    /// </summary>
    protected readonly Context Context;
    protected readonly CacheMasterWorker CacheMasterWorker;
    protected readonly ISchedulerService SchedulerService;
    
    protected TaskManagerBase(CacheMasterWorker cacheMasterWorker, ISchedulerService schedulerService)
    {
        // GetType gives the runtime type, so the guard and the Context carry the name of the
        // derived manager, not of this base class.
        var typeName = GetType().Name;
        var resourceGuard = new ResourceGuard(ResourceGuard.App, typeName);
        // The token is linked to the guard's token, so cancelling the guard also cancels the
        // Context token.
        var cancelSource = CancellationTokenSource.CreateLinkedTokenSource(resourceGuard.Token);
        Context = new Context(typeName, cancelSource.Token);
        CacheMasterWorker = cacheMasterWorker;
        SchedulerService = schedulerService;
    }
    
    public async Task<TTask?> TryGetTask(string taskId)
    {
        // The result info is discarded, and only a null proto is taken as "not found"; otherwise
        // the proto's Value is parsed into TTask.
        var (_, taskProto) = await CacheMasterWorker.GetTaskDefinitionAsync(Context, taskId);
        return taskProto == null ? null : TaskConverter.ParseProtoAs<TTask>(taskProto.Value);
    }

    public async Task<TTask> GetTask(string taskId)
    {
        // Turns a null from TryGetTask into an exception naming the id.
        return await TryGetTask(taskId) ?? throw new Exception($"Task with id {taskId} not found");
    }

    public async Task<TaskRun?> TryGetTaskRun(string taskRunId)
    {
        // The result info is ignored, so whatever run the cache returns, null included, is passed
        // on unchanged.
        var (_, taskRun) = await CacheMasterWorker.GetTaskRunAsync(Context, taskRunId);
        return taskRun;
    }
    
    public async Task DeleteTask(string taskId)
    {
        // A missing task returns without error, so deleting an id that is already gone does
        // nothing.
        var task = await TryGetTask(taskId);
        if (task == null)
        {
            return;
        }
        
        // The whole current definition is sent as a proto with the Delete operation, and a result
        // that is not Ok is raised as an exception.
        var resultInfo = await CacheMasterWorker.OnTaskDefinitionEventAsync(Context, new TaskDefinitionEventArgs
        {
            Task = task.ToProto(),
            Operation = TaskDefinitionOperationType.Delete
        });
        
        if(!resultInfo.IsOk)
        {
            throw new Exception($"Error deleting task with id {taskId}");
        }
    }

    public async Task<TaskRun?> TryGetLastTaskRunByTaskId(string taskId)
    {
        // Loads every definition with its last run and filters in memory. SingleOrDefault gives
        // null when no definition matches and throws if two share the Uuid; a matching definition
        // without a run also gives null.
        var (_, tasks) = await CacheMasterWorker.GetTaskDefinitionsWithLastTaskRunAsync(Context);
        return tasks.SingleOrDefault(x => x.Definition.Uuid == taskId)?.TaskRun;
    }

    public async Task<TaskRun> GetLastTaskRunByTaskId(string taskId)
    {
        return await TryGetLastTaskRunByTaskId(taskId) ?? throw new Exception($"Task run with task id {taskId} not found");
    }

    public async Task<TaskRun> GetTaskRun(string taskRunId)
    {
        // Unlike TryGetTaskRun, the result info is checked here, so a failed lookup throws instead
        // of returning null.
        var (resultInfo, taskRun) = await CacheMasterWorker.GetTaskRunAsync(Context, taskRunId);

        if (!resultInfo.IsOk)
        {
            throw new Exception($"Task run with id {taskRunId} not found");
        }
        
        return taskRun;
    }

    public async Task<List<TTask>> GetTasks()
    {
        var (_, tasks) = await CacheMasterWorker.GetTaskDefinitionsAsync(Context);
        // Each definition proto is parsed into TTask, keeping the cache's order.
        return tasks.Select(x => TaskConverter.ParseProtoAs<TTask>(x)).ToList();
    }
    
    public async Task<List<TaskRun>> GetTaskRuns()
    {
        var (_, tasks) = await CacheMasterWorker.GetTaskRunsAsync(Context);
        return tasks;
    }
    
    /// <summary>
    /// Compares the state of the task's latest run for equality, so a run that has already moved
    /// past the requested state does not match. The check logs each attempt and uses a default
    /// timeout of 30 seconds.
    /// </summary>
    public async Task<TaskRun> WaitTaskToBeInState(string taskId, TaskRunStateEnum taskRunState, TimeSpan? timeout = null)
    {
        LogHelper.Info(this, $"Waiting for task with id {taskId} to be in state: {taskRunState}");
        await WaitHelper.WaitAsync(async () =>
        {
            var taskRun = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
            if (taskRun == null)
            {
                var message = $"Task run with task id {taskId} not found";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            if (taskRun.StateEnum != taskRunState)
            {
                var message = $"Task run with task id {taskId} is not in requested state: {taskRunState} yet, current state: {taskRun.StateEnum}";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            LogHelper.Info(this, $"Task run with task id {taskId} is in requested state: {taskRunState}");
            return WaitResult.Success();
            
        }, timeout ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        
        // The run is read again after the wait, so the returned object shows the state at this
        // moment, which can already differ from the one waited for.
        var taskRunFinal = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
        if (taskRunFinal == null)
        {
            throw new Exception($"Task run with task id {taskId} not found");
        }
        
        return taskRunFinal;
    }
    
    public async Task<TaskRun> WaitTaskForRunning(string taskId, TimeSpan? timeout = null)
    {
        return await WaitTaskToBeInState(taskId, TaskRunStateEnum.Running, timeout);
    }

    /// <summary>
    /// Waits on one run id rather than on the task's latest run, so a newer run of the same task
    /// does not change which run is watched.
    /// </summary>
    public async Task<TaskRun> WaitTaskRunForFinished(string taskRunId, TimeSpan? timeout = null)
    {
        LogHelper.Info(this, $"Waiting for completion of task run with id {taskRunId}");
        await WaitHelper.WaitAsync(async () =>
        {
            var taskRun = await TryGetTaskRun(taskRunId).ConfigureAwait(false);
            if (taskRun == null)
            {
                var message = $"Task run with id {taskRunId} not found";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            // IsCompleted decides what counts as finished; any state it does not accept keeps the
            // wait going.
            if (!taskRun.IsCompleted())
            {
                var message = $"Task run with id {taskRunId} is not finished yet, current state: {taskRun.StateEnum}";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            LogHelper.Info(this, $"Task run with id {taskRunId} is finished, current state: {taskRun.StateEnum}");
            return WaitResult.Success();
            
        }, timeout ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        
        // GetTaskRun throws if the final lookup does not succeed, instead of returning null.
        return await GetTaskRun(taskRunId);
    }

    public async Task<TaskRun> WaitTaskForFinished(string taskId, TimeSpan? timeout = null)
    {
        LogHelper.Info(this, $"Waiting for completion of task with id {taskId}");
        // The latest run is looked up again on each check, so if a new run of the task appears
        // during the wait, that run is the one whose completion is checked.
        await WaitHelper.WaitAsync(async () =>
        {
            var taskRun = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
            if (taskRun == null)
            {
                var message = $"Task run with task id {taskId} not found";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            if (!taskRun.IsCompleted())
            {
                var message = $"Task run with task id {taskId} is not finished yet, current state: {taskRun.StateEnum}";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            LogHelper.Info(this, $"Task run with task id {taskId} is finished, current state: {taskRun.StateEnum}");
            return WaitResult.Success();
            
        }, timeout ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        
        var taskRunFinal = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
        if (taskRunFinal == null)
        {
            throw new Exception($"Task run with task id {taskId} not found");
        }
        
        return taskRunFinal;
    }

    /// <summary>
    /// Checks every run in the cache, not only those of one task, with a default timeout of 60
    /// seconds.
    /// </summary>
    public async Task WaitTasksForFinished(TimeSpan? timeout = null)
    {
        LogHelper.Info(this, "Waiting for all tasks to be finished");
        await WaitHelper.WaitAsync(async () =>
        {
            var taskRuns = await GetTaskRuns().ConfigureAwait(false);
            // An empty run list makes Any false, so the check succeeds at once.
            if (taskRuns.Any(x => !x.IsCompleted()))
            {
                var message = "Some tasks are not finished yet";
                LogHelper.Info(this, message);
                return WaitResult.Failed(message);
            }
            
            LogHelper.Info(this, "Tasks are finished");
            return WaitResult.Success();
            
        }, timeout ?? TimeSpan.FromSeconds(60)).ConfigureAwait(false);
    }

    /// <summary>
    /// A single enabled OneTime trigger set to local DateTime.Now.
    /// </summary>
    protected Schedule CreateScheduleOneTime()
    {
        return new Schedule
        {
            Enabled = true,
            Triggers = [new OneTime(new OneTimeData([DateTime.Now]))]
        };
    }

    /// <summary>
    /// Manual and triggered scheduling differ only in the isManual flag passed to EnqueueTask.
    /// </summary>
    public async Task<TaskRun> ScheduleManual(TTask task)
    {
        var taskRun = await EnqueueTask(task);
        return taskRun;
    }

    public async Task<TaskRun> ScheduleTriggered(TTask task)
    {
        var taskRun = await EnqueueTask(task, false);
        return taskRun;
    }

    /// <summary>
    /// Waits on the Uuid of the run returned by enqueueing, so only that run's completion is
    /// awaited.
    /// </summary>
    public async Task<TaskRun> ScheduleManualAndWait(TTask task)
    {
        var taskRun =  await ScheduleManual(task);
        var taskRunResult = await WaitTaskRunForFinished(taskRun.Uuid);
        return taskRunResult;
    }

    public async Task<TaskRun> ScheduleTriggeredAndWait(TTask task)
    {
        var taskRun =  await ScheduleTriggered(task);
        var taskRunResult = await WaitTaskRunForFinished(taskRun.Uuid);
        return taskRunResult;
    }

    protected async Task<TaskRun> EnqueueTask(TTask task, bool isManual = true)
    {
        LogHelper.Info(this, "Scheduling task:{0}", task.Uuid);
        // The UpcomingTask is stamped with local DateTime.Now, and the isManual flag goes to the
        // cache as given.
        var resultInfo = await CacheMasterWorker.Enqueue(new UpcomingTask(DateTime.Now, task), isManual);

        if (!resultInfo.IsOk)
        {
            throw new Exception($"Error scheduling task:{task.Uuid}, result: {resultInfo.res}");
        }
        
        // The run created by the enqueue is not returned by Enqueue, so it is looked up as the
        // task's latest run; if none is found, GetLastTaskRunByTaskId throws.
        var taskRun = await GetLastTaskRunByTaskId(task.Uuid);
        
        return taskRun;
    }

    public async Task<TaskRun> ReportTaskRunState(string taskId)
    {
        // Sends the latest run back unchanged as an Update event and returns it; the event result
        // is not inspected.
        var taskRun = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
        if (taskRun == null)
        {
            throw new Exception($"Task run with task id {taskId} not found");
        }

        await CacheMasterWorker.OnTaskRunEventAsync(Context, new TaskRunEventArgs
        {
            Operation = TaskRunOperationType.Update,
            TaskRun = taskRun.ToProto()
        }).ConfigureAwait(false);
        
        return taskRun;
    }

    public async Task<TTask> ChangeProject(string taskId, ProjectReferenceV2 projectReference)
    {
        // Throws through GetTask if the id is unknown.
        var task = await GetTask(taskId);

        var modifyTask = task.Clone();
        
        var taskProto = modifyTask.ToProto();
        
        // The edit is made on the proto of the cloned task.
        taskProto.Project = projectReference;
        
        // Cloud projects get the current region as a string, or null if the region cannot be
        // resolved; other projects have their region cleared.
        taskProto.Region = projectReference.IsCloud ? GetCurrentRegionInfo()?.ToString() : null;
        
        // Parsing again gives a TTask that carries the new project and region; that object is sent
        // with ModifiedFields set to Project and is then returned.
        modifyTask = (ISchedulerTask)TaskConverter.ParseProtoAs<TTask>(taskProto);

        await CacheMasterWorker.OnTaskDefinitionEventAsync(Context, new TaskDefinitionEventArgs
        {
            Operation = TaskDefinitionOperationType.Modify,
            ModifiedFields = TaskDefinitionFields.Project,
            Task = modifyTask.ToProto()
        });
        
        return (TTask)modifyTask;
    }
    
    public async Task<TTask> ChangeTaskName(string taskId, string displayName)
    {
        var task = await GetTask(taskId);
        
        var modifyTask = task.Clone();
        
        var taskProto = modifyTask.ToProto();

        // Both the name and its timestamp are set, the timestamp in local time, and the event
        // sends this proto directly with ModifiedFields set to Name.
        taskProto.DisplayName.Value = displayName;
        taskProto.DisplayName.Timestamp = DateTime.Now;        
        
        modifyTask =  (ISchedulerTask)TaskConverter.ParseProtoAs<TTask>(taskProto);

        await CacheMasterWorker.OnTaskDefinitionEventAsync(Context, new TaskDefinitionEventArgs
        {
            Operation = TaskDefinitionOperationType.Modify,
            ModifiedFields = TaskDefinitionFields.Name,
            Task = taskProto
        });
        
        return (TTask)modifyTask;
    }
    
    public async Task CancelTask(string taskId)
    {
        var taskRun = await TryGetLastTaskRunByTaskId(taskId).ConfigureAwait(false);
        if (taskRun == null)
        {
            throw new Exception($"Task run with task id {taskId} not found");
        }

        // What cancelling does depends on the state of the latest run: queued runs are closed
        // here, running runs are handed to the scheduler service, and the listed other states
        // return without action.
        switch (taskRun.StateEnum)
        {
            case TaskRunStateEnum.Queued:
            {
                // A queued run is marked UserCancel with an end time and written back as an Update
                // event; a result that is not Ok throws.
                taskRun.StateEnum = TaskRunStateEnum.UserCancel;
                taskRun.EndTime = DateTime.Now;
                
                var result = await CacheMasterWorker.OnTaskRunEventAsync(Context,  new TaskRunEventArgs
                {
                    Operation = TaskRunOperationType.Update,
                    TaskRun = taskRun.ToProto()
                }).ConfigureAwait(false);

                if (!result.IsOk)
                {
                    throw new Exception("Error updating task run");
                }

                break;
            }
            case TaskRunStateEnum.Running:
            {
                // appMaster is passed as both of the first two arguments, and the run is named by
                // its TaskName rather than its Uuid.
                var appMaster = ServiceClient.Singleton.appMaster;
                var (result, message) = await SchedulerService.RequestCancelTask(
                    appMaster, 
                    appMaster,  
                    Context, 
                    null,
                    taskRun.TaskName
                    );
            
                if (result != Result.Ok)
                {
                    throw new Exception("Error cancelling task run");
                }
                
                break;
            }
            case TaskRunStateEnum.Success:
            case TaskRunStateEnum.UserCancel:
            case TaskRunStateEnum.Failure:
            case TaskRunStateEnum.Timeout:
            case TaskRunStateEnum.WaitingDependencies:
            case TaskRunStateEnum.CancelRequest:
                return;
            // Any state not listed above throws ArgumentOutOfRangeException.
            default:
                throw new ArgumentOutOfRangeException($"Unknown task run state: {taskRun.StateEnum}");
        }
    }
    
    public async Task ShowTaskRunMessages(string taskRunId)
    {
        var taskRunMessages = await CacheMasterWorker.GetTaskRunMessagesAsync(Context, taskRunId);

        // Messages are logged only when the lookup succeeds; otherwise nothing is logged.
        if (taskRunMessages.Item1.IsOk)
        {
            LogHelper.Info(this, "Local task run " + taskRunId);
            foreach (var taskRunMessage in taskRunMessages.Item2)
            {
                // Each message is logged on its own line after a tab, using Description when it is
                // not null and Message otherwise.
                LogHelper.Info(this, "\t" + (taskRunMessage.Description ?? taskRunMessage.Message));
            }
        }
    }
    
    protected RegionInfo? GetCurrentRegionInfo()
    {
        // Built from the current user's server region; it can be null, which ChangeProject handles
        // with the null-conditional operator.
        return RegionInfo.From(UserInfo.CurrentUser.ServerRegion);
    }
    
    protected string GetCurrentDeviceId()
    {
        return GlobalConfig.DeviceId;
    }
}
