/*
 * Contract for a task cache worker. It exposes readiness and raises events for readiness and task
 * changes, accepts task definition and run events to apply, answers definition lookups by alias or
 * Uuid, and switches a task run's state. Each query result pairs a ResultInfo with its data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;
using amazon.lib;
using Scheduler.Proto;

namespace Scheduler.Library.Cache;

public interface ICacheWorker
{
    bool IsReady { get; }
    event Action<bool>? ReadyChanged;
    event Action<TaskDefinitionEventArgs>? TaskDefinitionEvent;
    event Action<TaskRunEventArgs>? TaskRunEvent;
    
    Task<ResultInfo> OnTaskDefinitionEventAsync(Context ctx, TaskDefinitionEventArgs args);
    Task<ResultInfo> OnTaskRunEventAsync(Context ctx, TaskRunEventArgs args);
    
    Task<(ResultInfo resultInfo, TaskDefinition? taskDefinition)> GetTaskDefinitionAsync(Context ctx, string aliasOrUuid);
    Task<(ResultInfo resultInfo, List<TaskDefinition> taskDefinitions)> GetTaskDefinitionsAsync(Context ctx);
    Task<(ResultInfo resultInfo, bool hasTaskDefinitions)> HasTaskDefinitionsAsync(Context ctx);

    Task SwitchTaskRunState(Tasks.TaskRun taskRun, TaskRunStateEnum running);
}
