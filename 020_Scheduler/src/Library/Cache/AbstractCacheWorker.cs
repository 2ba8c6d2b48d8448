/*
 * Serves the scheduler's task definitions, task runs and run messages from a SQLite database, and
 * passes run changes on as events. Each public async reader follows the same path. It calls
 * CheckConnections and stops early if that fails. Otherwise it queues work on QueueDB through
 * ExecBuilder with Guard and the caller's Context, and reads inside DB.TryTransactionRollback.
 * Static helpers take the open connection and assemble each proto record from several tables that
 * share one row id. Derived classes supply CheckConnections and can override
 * OnTaskDefinitionEventAsync and OnTaskRunEventAsync, which Enqueue and SwitchTaskRunState rely on
 * to record changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Library.Database;
using Scheduler.Library.Database.Tables1;
using Scheduler.Library.Services;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using vim.AppOp;
using amazon.lib;
using PellaTia;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using TaskDefinition = Scheduler.Proto.TaskDefinition;
using TaskRunMessage = Scheduler.Proto.TaskRunMessage;
using Tables = Scheduler.Library.Database.Tables1;
using TaskRunHeader = Scheduler.Library.Database.Tables1.TaskRunHeader;
using TaskRunState = Scheduler.Library.Database.Tables1.TaskRunState;
using TaskSchedule = Scheduler.Library.Database.Tables1.TaskSchedule;
using TaskScheduleSkipCondition = Scheduler.Library.Database.Tables1.TaskScheduleSkipCondition;
using ralveto;
using ProtoCache = Scheduler.Library.Cache.AbstractCacheWorker; // its former name, kept in its log lines
using TaskSettings = Scheduler.Library.Database.Tables1.TaskSettings;
using TaskStatistics = Scheduler.Library.Database.Tables1.TaskStatistics;
using static amazon.lib.RevisionControl;

namespace Scheduler.Library.Cache
{
    /// <summary>
    /// Guard and DB are never assigned in this class, so a derived class must set them before any
    /// reader runs. While Guard is null, IsReady reports false, and Enqueue and SwitchTaskRunState
    /// throw.
    /// </summary>
    public abstract class AbstractCacheWorker : ICacheWorker
    {
        /// <summary>
        /// nameof on a using alias yields the alias itself, so this queue is named "ProtoCacheDB"
        /// rather than after the class. Every reader hands this one queue to ExecBuilder together
        /// with Guard.
        /// </summary>
        protected readonly AppOpQueue QueueDB = new AppOpQueue($@"{nameof(ProtoCache)}DB");
        protected ResourceGuard Guard;
        protected TasksDatabase DB;
        
        /// <summary>
        /// Initial and maximum count are both 1, so at most one caller holds this lock at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreAccessReady = new SemaphoreSlim(1, 1);

        public abstract ResultInfo CheckConnections();

        /// <summary>
        /// Each call wraps the shared semaphore in a new SemaphoreSlimAccess and returns the task
        /// from its Lock with the caller's context, so waiters queue on _semaphoreAccessReady.
        /// </summary>
        protected Task<SemaphoreSlimAccess> AccessReadyLock(Context ctx)
        {
            return new SemaphoreSlimAccess(_semaphoreAccessReady).Lock(ctx);
        }

        /// <summary>
        /// Subscribers are invoked only through the protected On...Internal raisers below, which
        /// log any exception a handler throws instead of passing it on.
        /// </summary>
        public event Action<bool>                           ReadyChanged;
        public event Action<TaskDefinitionEventArgs>        TaskDefinitionEvent;
        public event Action<TaskRunEventArgs>               TaskRunEvent;

        /// <summary>
        /// If one subscriber throws, the multicast invoke stops there, so handlers later in the
        /// list miss that notification; the exception is only logged.
        /// </summary>
        protected void OnReadyEventInternal(bool ready)
        {
            try
            {
                Log.Write($"{nameof(ProtoCache)} Ready: {ready}");
                ReadyChanged?.Invoke(ready);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Same guarded pattern as OnReadyEventInternal: a throwing handler is logged and the
        /// caller continues.
        /// </summary>
        protected void OnTaskDefinitionEventInternal(TaskDefinitionEventArgs taskDefinitionEventArgs)
        {
            try
            {
                TaskDefinitionEvent?.Invoke(taskDefinitionEventArgs);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Same guarded pattern as OnReadyEventInternal, for task run changes.
        /// </summary>
        protected void OnTaskRunEventInternal(TaskRunEventArgs taskRunEventArgs)
        {
            try
            {
                TaskRunEvent?.Invoke(taskRunEventArgs);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Without a Guard the cache reports not ready rather than throwing.
        /// </summary>
        public virtual bool IsReady => Guard?.IsReady ?? false;

        /// <summary>
        /// The base version only answers MethodIsNotImplemented and changes nothing; a derived
        /// class overrides it to apply definition changes.
        /// </summary>
        public virtual Task<ResultInfo> OnTaskDefinitionEventAsync(
            Context               ctx, 
            TaskDefinitionEventArgs args)
        {
            return Task.FromResult(ResultInfo.MethodIsNotImplemented);
        }

        /// <summary>
        /// The base version answers MethodIsNotImplemented, so Enqueue and SwitchTaskRunState store
        /// nothing unless a derived class overrides this.
        /// </summary>
        public virtual Task<ResultInfo> OnTaskRunEventAsync(
            Context       ctx,
            TaskRunEventArgs args)
        {
            return Task.FromResult(ResultInfo.MethodIsNotImplemented);
        }

        /// <summary>
        /// Returns every definition visible in the current region. On a failed connection check,
        /// cancellation or exception, the caller gets the failing ResultInfo with an empty list,
        /// never null.
        /// </summary>
        public async Task<(ResultInfo resultInfo, List<TaskDefinition> taskDefinitions)> GetTaskDefinitionsAsync(Context ctx)
        {
            // The connection check runs on the caller's thread before anything is queued, so a
            // dead connection returns at once without touching QueueDB.
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskDefinition>());

            // The result of RunAsync carries the (info, value) pair as Item2; the value comes from
            // the Do lambda on success or from OnException on failure.
            return (await ExecBuilder<(ResultInfo info, List<TaskDefinition> protos)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var protos = new List<TaskDefinition>();

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                // Cancellation is checked once, at the start of the transaction,
                                // so a request already under way finishes its reads. A cancelled
                                // call yields UserCancel with the empty list set above.
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                // The list is assigned inside the transaction callback and
                                // returned after it; if the callback fails, the empty list from
                                // the start is returned with the failing info.
                                protos = GetTaskDefinitions(dbc, Constants.CurrentRegion);
                                return ResultInfo.Ok;
                            });

                        return (info, protos);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), new List<TaskDefinition>())).RunAsync()).Item2;
        }

        /// <summary>
        /// Uses an Any query instead of loading definitions, so it only answers whether at least
        /// one definition matches the current region or has no region.
        /// </summary>
        public async Task<(ResultInfo resultInfo, bool hasTaskDefinitions)> HasTaskDefinitionsAsync(Context ctx)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, false);

            return (await ExecBuilder<(ResultInfo info, bool result)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var hasTasks = false;

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                hasTasks = HasTaskDefinitions(dbc, Constants.CurrentRegion);
                                return ResultInfo.Ok;
                            });

                        return (info, hasTasks);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), false)).RunAsync()).Item2;
        }

        /// <summary>
        /// Pairs a definition with its newest run by scheduled time; TaskRun is null when the task
        /// has never had a run.
        /// </summary>
        public record TaskDefinitionWithLastTaskRun(TaskDefinition Definition, TaskRun TaskRun);

        /// <summary>
        /// Costs one extra latest-run query per definition, all inside the same read transaction.
        /// </summary>
        public async Task<(ResultInfo info, List<TaskDefinitionWithLastTaskRun> protos)> GetTaskDefinitionsWithLastTaskRunAsync(Context ctx)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskDefinitionWithLastTaskRun>());

            return (await ExecBuilder<(ResultInfo info, List<TaskDefinitionWithLastTaskRun> protos)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var protos = new List<TaskDefinitionWithLastTaskRun>();

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                var protoTaskDefinitions = GetTaskDefinitions(dbc, Constants.CurrentRegion);
                                // ToList runs the per-definition lookups immediately, while dbc is
                                // still open inside the transaction.
                                protos = protoTaskDefinitions.Select(t =>
                                    new TaskDefinitionWithLastTaskRun(t, GetLastTaskRun(dbc, t.Uuid)))
                                                             .ToList();

                                return ResultInfo.Ok;
                            });

                        return (info, protos);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), new List<TaskDefinitionWithLastTaskRun>())).RunAsync()).Item2;
        }

        /// <summary>
        /// Status is null when the task has no run, so callers can tell "never ran" apart from any
        /// real state.
        /// </summary>
        public record TaskDefinitionWithLastStatus(TaskDefinition Definition, TaskRunStateEnum? Status);

        /// <summary>
        /// Same flow as GetTaskDefinitionsWithLastTaskRunAsync, but keeps only the state of each
        /// newest run.
        /// </summary>
        public async Task<(ResultInfo info, List<TaskDefinitionWithLastStatus> protos)> GetTaskDefinitionWithLastStatusAsync(Context ctx)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskDefinitionWithLastStatus>());

            return (await ExecBuilder<(ResultInfo info, List<TaskDefinitionWithLastStatus> protos)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var protos = new List<TaskDefinitionWithLastStatus>();

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                var protoTaskDefinitions = GetTaskDefinitions(dbc, Constants.CurrentRegion);
                                protos = protoTaskDefinitions.Select(t =>
                                                                 new TaskDefinitionWithLastStatus(t, GetLastTaskRunStatus(dbc, t.Uuid)))
                                                             .ToList();

                                return ResultInfo.Ok;
                            });

                        return (info, protos);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), new List<TaskDefinitionWithLastStatus>())).RunAsync()).Item2;
        }

        /// <summary>
        /// Looks up one run by its uuid; the second value is null both when no run has that uuid
        /// and when the call fails.
        /// </summary>
        public async Task<(ResultInfo, TaskRun)> GetTaskRunAsync(Context ctx, string uuid)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, null);

            return (await ExecBuilder<(ResultInfo, TaskRun)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        TaskRun taskRun = null;

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                var protoTaskRun = GetTaskRun(dbc, uuid);
                                // GetTaskRun returns a nullable struct, so HasValue separates "not
                                // found" from a found run before it is wrapped in the library
                                // TaskRun.
                                taskRun = protoTaskRun.HasValue
                                              ? new TaskRun(protoTaskRun.Value)
                                              : null;
                                return ResultInfo.Ok;
                            });

                        return (info, taskRun);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), null)).RunAsync()).Item2;
        }

        /// <summary>
        /// Null when the task has no runs; otherwise the state of the run with the latest
        /// ScheduledTime.
        /// </summary>
        private static TaskRunStateEnum? GetLastTaskRunStatus(
            SQLite.SQLiteConnection dbc,
            string                  taskUuid)
        {
            return GetLastTaskRun(dbc, taskUuid)?.StateEnum;
        }

        /// <summary>
        /// Returns the run with the latest ScheduledTime for the task, or null if there is none or
        /// the call fails.
        /// </summary>
        public async Task<(ResultInfo, TaskRun)> GetLastTaskRunAsync(
            Context ctx,
            string  taskUuid)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, null);

            return (await ExecBuilder<(ResultInfo, TaskRun)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        TaskRun taskRun = null;

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                taskRun = GetLastTaskRun(dbc, taskUuid);
                                return ResultInfo.Ok;
                            });

                        return (info, taskRun);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), null)).RunAsync()).Item2;
        }

        /// <summary>
        /// Walks the task's runs from newest to oldest. For each it reads the state row first, and
        /// only for the first run that is neither Queued nor Running does it load the run and
        /// header rows. Null when every run is still queued or running, or when there are no runs.
        /// </summary>
        private static TaskRun GetLastFinishedTaskRun(SQLite.SQLiteConnection dbc, string uuid)
        {
            var runs = dbc.Table<TaskRunHeader>()
                          .Where(t => t.TaskUuid == uuid)
                          .OrderByDescending(t => t.ScheduledTime)
                          .ToList();

            foreach (var run in runs)
            {
                var proto = new Scheduler.Proto.TaskRun();
                dbc.Find<TaskRunState>(run.Id).Get(ref proto);
                var state = proto.State.State;
                // Any other state counts as finished, e.g. Success or Skipped. A newest run that
                // is Running is passed over in favour of an older finished one.
                if (state is not TaskRunStateEnum.Queued and not TaskRunStateEnum.Running)
                {
                    dbc.Get<Tables.TaskRun>(run.Id).Get(ref proto);
                    dbc.Find<TaskRunHeader>(run.Id).Get(ref proto);

                    return new TaskRun(proto);
                }
            }

            return null;
        }

        /// <summary>
        /// Sorting descending and taking the first match gives the newest run by ScheduledTime;
        /// ties resolve in whatever order the query returns.
        /// </summary>
        private static TaskRun GetLastTaskRun(SQLite.SQLiteConnection dbc, string uuid)
        {
            var headTaskRun = dbc.Table<TaskRunHeader>()
                                 .OrderByDescending(t => t.ScheduledTime)
                                 .FirstOrDefault(t => t.TaskUuid == uuid);
            if (headTaskRun != null)
            {
                // Scheduler.Proto.TaskRun is a value type, so each table reader must write through
                // ref into the same local; on a copy the filled fields would be lost.
                var proto = new Scheduler.Proto.TaskRun();
                // Get is used for the run row, unlike the Find used for the header and state rows,
                // because all three rows share the header's Id.
                dbc.Get<Tables.TaskRun>(headTaskRun.Id).Get(ref proto);
                dbc.Find<TaskRunHeader>(headTaskRun.Id).Get(ref proto);
                dbc.Find<TaskRunState>(headTaskRun.Id).Get(ref proto);

                return new TaskRun(proto);
            }

            return null;
        }

        /// <summary>
        /// Returns the run with the earliest ScheduledTime among runs in the current region or with
        /// no region.
        /// </summary>
        public async Task<(ResultInfo, TaskRun)> GetFirstTaskRunAsync(Context ctx)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, null);

            return (await ExecBuilder<(ResultInfo, TaskRun)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        TaskRun taskRun = null;

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                var protoTaskRun = GetFirstTaskRun(dbc, Constants.CurrentRegion);
                                // When the region has no runs, taskRun stays null and the info is
                                // still Ok.
                                if (protoTaskRun.HasValue)
                                    taskRun = new TaskRun(protoTaskRun.Value);

                                return ResultInfo.Ok;
                            });

                        return (info, taskRun);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), null)).RunAsync()).Item2;
        }

        /// <summary>
        /// Loads every run in the region and filters by state in memory, so the cost grows with the
        /// whole run table, not with the number of matches.
        /// </summary>
        public async Task<(ResultInfo info, List<TaskRun> list)> GetTaskRunsAsync(Context ctx, TaskRunStateEnum state)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskRun>());

            return (await ExecBuilder<(ResultInfo info, List<TaskRun> list)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        List<TaskRun> list = new();
                    
                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                var protoTaskRuns = GetTaskRuns(dbc, Constants.CurrentRegion);
                                list = protoTaskRuns.Where(t => t.State.State == state)
                                                    .Select(proto => new TaskRun(proto))
                                                    .ToList();

                                return ResultInfo.Ok;
                            });

                        return (info, list);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), new List<TaskRun>()))
                    .RunAsync()).Item2;
        }

        /// <summary>
        /// The date filter applies only when both since and until are given; with one or neither,
        /// every run in the region is returned.
        /// </summary>
        public async Task<(ResultInfo info, List<TaskRun> list)> GetTaskRunsAsync(
            Context   ctx,
            DateTime? since = null,
            DateTime? until = null)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskRun>());

            return (await ExecBuilder<(ResultInfo info, List<TaskRun> list)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        List<TaskRun> list = new();
                    
                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                // The date overload compares calendar dates of the start time, or
                                // of the scheduled time if the run never started, against since
                                // and until.
                                var protoTaskRuns = since is { } sinceValue && until is { } untilValue
                                                        ? GetTaskRuns(dbc,
                                                                      sinceValue,
                                                                      untilValue,
                                                                      Constants.CurrentRegion)
                                                        : GetTaskRuns(dbc, Constants.CurrentRegion);
                                list = protoTaskRuns.Select(proto => new TaskRun(proto)).ToList();

                                return ResultInfo.Ok;
                            });

                        return (info, list);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), new List<TaskRun>()))
                    .RunAsync()).Item2;
        }

        /// <summary>
        /// Messages of the run in ascending time order, without Internal-level entries; empty on
        /// failure.
        /// </summary>
        public async Task<(ResultInfo info, List<TaskRunMessage> protos)> GetTaskRunMessagesAsync(Context ctx, string taskRunUuid)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, new List<TaskRunMessage>());

            return (await ExecBuilder<(ResultInfo info, List<TaskRunMessage> protos)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var protos = new List<TaskRunMessage>();

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                protos = GetTaskRunMessages(dbc, taskRunUuid).ToList();
                                return ResultInfo.Ok;
                            });

                        return (info, protos);
                    })
                    .OnException(ex =>  (ProcessAsyncExceptionInfo(ex), new List<TaskRunMessage>())).RunAsync()).Item2;
        }

        /// <summary>
        /// Changes the caller's TaskRun object in place before the event is sent, so the caller
        /// sees the new state even if storing it fails. The returned task is the ResultInfo task
        /// from OnTaskRunEventAsync.
        /// </summary>
        public Task SwitchTaskRunState(TaskRun taskRun, TaskRunStateEnum state)
        {
            if (Guard == null)
                throw new Exception("Cache is not ready");
            
            taskRun.StateEnum = state;

            // The ModifyState event carries the whole run as a proto, so every field of taskRun is
            // sent along with the new state.
            return OnTaskRunEventAsync(Guard.NewContext($"Перевожу таск ран в {state}"),
                                       new TaskRunEventArgs
                                       {
                                           Operation       = TaskRunOperationType.ModifyState,
                                           TaskRun         = taskRun.ToProto()
                                       });
        }

        /// <summary>
        /// The second value is null when no definition matches the uuid or alias, and also on
        /// failure; only the ResultInfo tells these cases apart.
        /// </summary>
        public async Task<(ResultInfo resultInfo, TaskDefinition? taskDefinition)> GetTaskDefinitionAsync(Context ctx, string aliasOrUuid)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, default(TaskDefinition?));

            return (await ExecBuilder<(ResultInfo info, TaskDefinition? proto)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        TaskDefinition? task = default;

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                task = GetTaskDefinition(dbc, aliasOrUuid);
                                return ResultInfo.Ok;
                            });

                        return (info, task);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), default(TaskDefinition?))).RunAsync()).Item2;
        }

        /// <summary>
        /// Throws when the task cannot be found or parsed, for callers that need a task.
        /// </summary>
        public async Task<ISchedulerTask> GetTaskValueByIdAsync(string taskId)
        {
            var task = await TryGetTaskValueByIdAsync(taskId);
            if (task != null)
                return task;

            throw new Exception($"Task with id {taskId} not found");
        }

        /// <summary>
        /// The ResultInfo is dropped, so a failed lookup and a missing task both give null; taskId
        /// may be a uuid or an alias.
        /// </summary>
        public async Task<ISchedulerTask> TryGetTaskValueByIdAsync(string taskId)
        {
            // A fresh context with an empty label is made from Guard, so this call cannot be
            // cancelled by the caller.
            var (_, proto) = await GetTaskDefinitionAsync(Guard.NewContext(string.Empty), taskId);
            return proto is { } protoVal ? TaskConverter.TryParseProto(protoVal) : null;
        }

        /// <summary>
        /// Creates a run for the upcoming task and sends it with a message as an Add event through
        /// OnTaskRunEventAsync. Each rejected case returns an error ResultInfo without creating any
        /// run.
        /// </summary>
        public async Task<ResultInfo> Enqueue(UpcomingTask upcomingTask, Boolean isManualRun = false)
        {
            if (Guard == null)
                throw new Exception("Cache is not ready");
            
            // Tasks with an unsupported configuration are refused before any run exists, so
            // nothing is recorded for them.
            if (upcomingTask.Task.HasNotSupportedConfiguration())
            {
                string error = Resources.Scheduler_RunError_UnsupportedTaskFormatTitle;
                amazon.lib.Log.Write($"{nameof(Enqueue)}: " + error);
                return new ResultInfo(Result.Error, error);
            }

                // A task whose project data cannot be reached is refused in the same way, with its
                // own message.
                if (upcomingTask.Task.ProjectReference.GetProjectItemProvider().IsUnavailable)
                {
                    string error = Resources.Scheduler_RunError_ProjectDataIsUnavailable;
                    amazon.lib.Log.Write($"{nameof(Enqueue)}: " + error);
                    return new ResultInfo(Result.Error, error);
                }

            var args = new TaskRunEventArgs
            {
                Operation = TaskRunOperationType.Add
            };

            var task = upcomingTask.Task;
            // isManualRun only picks the trigger kind stored on the run; both kinds take the same
            // path after this.
            var triggerKind = isManualRun
                                  ? TaskRunTriggerKind.Manual
                                  : TaskRunTriggerKind.Trigger;

            var taskRun = task.CreateNewTaskRun(upcomingTask.ScheduledTime, triggerKind);

            LocalizedString messageText;
            MessageLevel messageLevel;

            // A skipped run is still added, in the Skipped state with a warning naming the reason,
            // so the skip shows in the run history.
            if (upcomingTask.ShouldBeSkipped(out var reason))
            {
                taskRun.StateEnum = TaskRunStateEnum.Skipped;
                // A skipped run never executes, so the time of the skip stands in as its start
                // time.
                taskRun.StartTime = DateTime.Now;

                messageText  = new LocalizedString(string.Format(Resources.Scheduler_TaskRun_TaskIsSkippedBy, reason));
                messageLevel = MessageLevel.Warning;
            }
            else
            {
                // A run that is not skipped enters the Queued state, which GetNextTaskRun and
                // GetTimedOutTaskRuns look for.
                taskRun.StateEnum = TaskRunStateEnum.Queued;

                messageText  = new LocalizedString(string.Format(Resources.Scheduler_TaskIsQueued, task.DisplayName));
                messageLevel = MessageLevel.Info;
            }

            // The message carries the run's uuid, which ties it to this run in GetTaskRunMessages.
            var message = new Scheduler.Library.Tasks.TaskRunMessage(taskRun.Uuid, messageLevel, messageText);
            args.TaskRun    = taskRun.ToProto();
            args.Message    = message.ToProto();

            // A failure is logged here and also returned, so the caller can act on the same
            // ResultInfo.
            var info = await OnTaskRunEventAsync(Guard.NewContext("CreateTaskRun"), args).ConfigureAwait(false);
            if (!info.IsOk)
                Log.Write(info.info);
                
            return info;
        }
        
        /// <summary>
        /// Averages EndTime minus StartTime over the newest count successful runs of a task. With
        /// durations of 2 and 4 minutes the mean is 180 seconds of ticks, cast back to a 3-minute
        /// TimeSpan; the cast to long drops any fraction of a tick.
        /// </summary>
        public async Task<(ResultInfo info, TimeSpan averageDuration)> GetAverageDurationLastNTaskRun(
            Context ctx,
            string  taskUuid,
            int     count = 10)
        {
            var info = CheckConnections();

            if (!info.IsOk) return (info, default);

            return (await ExecBuilder<(ResultInfo info, TimeSpan averageDuration)>.With(Guard, QueueDB, ctx)
                    .Do(context =>
                    {
                        var successTasksRuns = new List<TaskRun>();

                        var info = DB.TryTransactionRollback(
                            dbc =>
                            {
                                if (context.CancellationToken.IsCancellationRequested)
                                    return ResultInfo.UserCancel;

                                successTasksRuns = GetLastNTasksRunsByState(dbc,
                                                                            taskUuid,
                                                                            TaskRunStateEnum.Success,
                                                                            count);

                                return ResultInfo.Ok;
                            });

                        // The average is taken after the transaction, whatever its info.
                        // Enumerable.Average throws InvalidOperationException on an empty
                        // sequence, which happens when no successful run is found.
                        var averageDuration = TimeSpan.FromTicks((long) successTasksRuns
                                                                        .Select(tr => tr.EndTime - tr.StartTime)
                                                                        .Average(interval => interval.Ticks));

                        return (info, averageDuration);
                    })
                    .OnException(ex => (ProcessAsyncExceptionInfo(ex), default(TimeSpan))).RunAsync()).Item2;
        }

        /// <summary>
        /// Only the uuid filter runs in SQL. After AsEnumerable, sorting and state checks happen in
        /// memory. Each header's full run is loaded lazily, newest first.
        /// </summary>
        private static List<TaskRun> GetLastNTasksRunsByState(
            SQLite.SQLiteConnection dbc, 
            string                  taskUuid, 
            TaskRunStateEnum        state, 
            int                     count)
        {
            // Take stops the enumeration once count matches are found. With count 10, it walks
            // runs newest first, skips those in other states, and stops after the tenth match, so
            // older runs are never loaded.
            return dbc.Table<TaskRunHeader>()
                      .Where(t => t.TaskUuid == taskUuid)
                      .AsEnumerable()
                      .OrderByDescending(t => t.ScheduledTime)
                      .Select(t => GetTaskRun(dbc, t.Id))
                      .Where(t => t.State.State == state)
                      .Take(count)
                      .Select(t => new TaskRun(t))
                      .ToList();
        }

        /// <summary>
        /// Rows with a null Region are shared across regions and always included; other rows must
        /// match the region's text form.
        /// </summary>
        protected static List<TaskDefinition> GetTaskDefinitions(
            SQLite.SQLiteConnection dbc, 
            RegionInfo?             regionInfo)
        {
            var list  = new List<TaskDefinition>();

            // The region is compared as its ToString text, so stored Region values must use that
            // same text form.
            var regionString = regionInfo?.ToString();

            var tasks = dbc.Table<Tables.TaskDefinition>()
                           .Where(rec => rec.Region == null || rec.Region == regionString)
                           .ToList();
                                
            foreach (var t in tasks)
            {
                // ToProto gives only the definition row's fields; the other tables are merged in
                // by FillTaskDefinition.
                var td = t.ToProto();

                FillTaskDefinition(dbc, t.Id, ref td);

                list.Add(td);
            }
            
            return list;
        }
        
        /// <summary>
        /// Uses the same region rule as GetTaskDefinitions, but stops at the first matching row
        /// without loading anything.
        /// </summary>
        private static bool HasTaskDefinitions(
            SQLite.SQLiteConnection dbc, 
            RegionInfo?             regionInfo)
        {
            var regionString = regionInfo?.ToString();

            return dbc.Table<Tables.TaskDefinition>()
                      .Any(rec => rec.Region == null || rec.Region == regionString);
        }

        /// <summary>
        /// Loads a definition by row id and fills it from the related tables, without any region
        /// filter.
        /// </summary>
        protected static TaskDefinition GetTaskDefinition(SQLite.SQLiteConnection dbc, long id)
        {
            var td = dbc.Find<Tables.TaskDefinition>(id).ToProto();

            FillTaskDefinition(dbc, id, ref td);

            return td;
        }

        /// <summary>
        /// Tries aliasOrUuid as a uuid first. Only if no definition has that uuid does it treat the
        /// value as an alias.
        /// </summary>
        protected static TaskDefinition? GetTaskDefinition(SQLite.SQLiteConnection dbc, string aliasOrUuid)
        {
            var dbTask = dbc.Find<Tables.TaskDefinition>(tt => tt.Uuid == aliasOrUuid);
            if (dbTask == null)
            {
                // The alias is stored only inside the serialized body, so every body row is loaded
                // and deserialized until one matches. This cost grows with the number of
                // definitions.
                var taskBodies = dbc.Table<TaskDefinitionBody>().ToList();

                foreach (var body in taskBodies)
                {
                    // Bodies with no content are skipped, since there is no alias to compare.
                    if (body.Body == null) continue;
                    var bodyObj = TaskDefinitionDbBody.Deserialize(body.Body);

                    // The first body whose alias matches wins, so if two definitions share an
                    // alias, the one met first in table order is returned.
                    if (bodyObj.Alias.Value == aliasOrUuid)
                    {
                        // A body row shares its Id with its definition row, which is how the
                        // definition is found from the body.
                        dbTask = dbc.Find<Tables.TaskDefinition>(body.Id);
                        break;
                    }
                }
            }

            if (dbTask == null)
                return null;

            var task = dbTask.ToProto();

            FillTaskDefinition(dbc, dbTask.Id, ref task);

            return task;
        }

        /// <summary>
        /// All six tables are keyed by the definition's Id, and each row's Get writes its own part
        /// into td through ref. This is how every definition is assembled from its parts.
        /// </summary>
        protected static void FillTaskDefinition(SQLite.SQLiteConnection dbc, long id, ref TaskDefinition td)
        {
            dbc.Find<TaskDefinitionBody>(id).Get(ref td);
            dbc.Find<TaskSchedule>(id).Get(ref td);
            dbc.Find<TaskScheduleSkipCondition>(id).Get(ref td);
            dbc.Find<TaskAdditionalProperties>(id).Get(ref td);
            dbc.Find<TaskSettings>(id).Get(ref td);
            dbc.Find<TaskStatistics>(id).Get(ref td);
        }

        /// <summary>
        /// The event header is always read; the body row may be missing, so Get is applied to it
        /// only when Find returned a row.
        /// </summary>
        protected static TaskDefinitionEventArgs GetTaskDefinitionEvent(SQLite.SQLiteConnection dbc, long id)
        {
            var ev = new TaskDefinitionEventArgs();
            dbc.Find<TaskDefinitionEvent>(id).Get(ref ev);

            var eventBody = dbc.Find<TaskDefinitionEventBody>(id);

            eventBody?.Get(ref ev);

            return ev;
        }

        /// <summary>
        /// ToList first reads all event headers, so the per-id lookups that follow run against an
        /// already materialized list.
        /// </summary>
        protected static List<TaskDefinitionEventArgs> GetTaskDefinitionEvents(SQLite.SQLiteConnection dbc)
        {
            return dbc.Table<TaskDefinitionEvent>().ToList()
                      .Select(eventHeader => GetTaskDefinitionEvent(dbc, eventHeader.Id))
                      .ToList();
        }

        /// <summary>
        /// Returns null when no run has this uuid; otherwise the run row plus its header and state
        /// rows, all sharing the run's Id.
        /// </summary>
        protected static Scheduler.Proto.TaskRun? GetTaskRun(SQLite.SQLiteConnection dbc, string uuid)
        {
            var run = dbc.Table<Tables.TaskRun>().FirstOrDefault(t => t.Uuid == uuid);

            if (run == null)
                return null;

            var protoTaskRun = new Scheduler.Proto.TaskRun();
            run.Get(ref protoTaskRun);
            dbc.Find<TaskRunHeader>(run.Id).Get(ref protoTaskRun);
            dbc.Find<TaskRunState>(run.Id).Get(ref protoTaskRun);

            return protoTaskRun;
        }
        
        /// <summary>
        /// Aggregate keeps the earlier ScheduledTime of each pair. Because the test is strict, a
        /// tie picks the later element: with times 10:00, 09:00, 09:00, the second 09:00 run is
        /// returned.
        /// </summary>
        protected static Scheduler.Proto.TaskRun? GetFirstTaskRun(SQLite.SQLiteConnection dbc, RegionInfo? region)
        {
            var taskRuns = GetTaskRuns(dbc, region);

            // Without this check, Aggregate would throw on an empty list; here the empty case
            // gives null.
            if (!taskRuns.Any()) 
                return null;

            return taskRuns.Aggregate((current, tr) =>
            {
                return current.Header.ScheduledTime < tr.Header.ScheduledTime
                           ? current
                           : tr;
            });
        }

        /// <summary>
        /// Returns the first run in the Queued state with no ordering and no region filter, so the
        /// run chosen is whichever matching row SQLite returns first.
        /// </summary>
        protected static Scheduler.Proto.TaskRun? GetNextTaskRun(SQLite.SQLiteConnection dbc)
        {
            Tables.TaskRun run;

            run = dbc.Table<Tables.TaskRun>()
                     .FirstOrDefault(entry => entry.StateEnum == TaskRunStateEnum.Queued);
            
            if (run == null)
                return null;

            var protoTaskRun = new Scheduler.Proto.TaskRun();
            run.Get(ref protoTaskRun);
            long id = run.Id;
            dbc.Find<TaskRunHeader>(id).Get(ref protoTaskRun);
            dbc.Find<TaskRunState>(id).Get(ref protoTaskRun);

            return protoTaskRun;
        }

        /// <summary>
        /// Filters run rows by region in SQL, then loads each run in full with one query per table
        /// per run.
        /// </summary>
        protected static List<Scheduler.Proto.TaskRun> GetTaskRuns(SQLite.SQLiteConnection dbc, RegionInfo? region)
        {
            var regionString = region?.ToString();

            return dbc.Table<Tables.TaskRun>()
                                  .Where(rec => rec.Region == null || rec.Region == regionString)
                                  .ToList()
                      .Select(r => GetTaskRun(dbc, r.Id)).ToList();
        }
        
        /// <summary>
        /// Compares only the Date part of the start time, or of ScheduledTime when StartTime is
        /// unset, with since and until unchanged. If since is noon of a day, a run starting that
        /// afternoon has a Date of midnight, before since, and is dropped.
        /// </summary>
        protected static List<Scheduler.Proto.TaskRun> GetTaskRuns(SQLite.SQLiteConnection dbc, DateTime since, DateTime until, RegionInfo? region)
        {
            var regionString = region?.ToString();

            var allTask = dbc.Table<Tables.TaskRun>()
                             .Where(rec => rec.Region == null || rec.Region == regionString).ToList();

            return allTask.Select(r => GetTaskRun(dbc, r.Id))
                          .Where(t => t.State.StartTime != default
                                          ? t.State.StartTime.Date >= since && t.State.StartTime.Date <= until
                                          : t.Header.ScheduledTime.Date >= since && t.Header.ScheduledTime.Date <= until)
                          .ToList();
        }
        
        /// <summary>
        /// Unlike the date-based GetTaskRuns, this compares full ScheduledTime values against since
        /// and until, both ends inclusive, and ignores start times.
        /// </summary>
        protected static List<Scheduler.Proto.TaskRun> GetScheduledTaskRuns(
    SQLite.SQLiteConnection dbc, DateTime since, DateTime until, RegionInfo? region)
        {
            var regionString = region?.ToString();

            var allTask = dbc.Table<Tables.TaskRun>()
                             .Where(rec => rec.Region == null || rec.Region == regionString).ToList();

            return allTask.Select(r => GetTaskRun(dbc, r.Id))
                          .Where(x => x.Header.ScheduledTime >= since && x.Header.ScheduledTime <= until)
                          .ToList();
        }

        /// <summary>
        /// Loads every run in the region and keeps those whose state is DeviceUnreachable.
        /// </summary>
        protected static List<Scheduler.Proto.TaskRun> GetUnreachableTaskRuns(
            SQLite.SQLiteConnection dbc, RegionInfo? region)
        {
            var regionString = region?.ToString();

            var allTask = dbc.Table<Tables.TaskRun>()
                             .Where(rec => rec.Region == null || rec.Region == regionString).ToList();

            return allTask.Select(r => GetTaskRun(dbc, r.Id)).Where(e => e.State.State == TaskRunStateEnum.DeviceUnreachable).ToList();
        }

        protected List<Scheduler.Proto.TaskRun> GetRunningTaskRuns()
        {
            List<Scheduler.Proto.TaskRun> runningTaskRuns = null;

            // Reads runs in any region and keeps only those in the Running state. If the
            // transaction fails, the result is an empty list, never null.
            DB.TryTransactionRollback(dbc =>
            {
                runningTaskRuns = dbc.Table<Tables.TaskRun>().ToList().Select(r => GetTaskRun(dbc, r.Id))
                                     .Where(t => t.State.State == TaskRunStateEnum.Running).ToList();

                return ResultInfo.Ok;
            }, isThrow: false);

            return runningTaskRuns ?? Enumerable.Empty<Scheduler.Proto.TaskRun>().ToList();
        }
        
        /// <summary>
        /// The long overload builds a run from three rows keyed by the same id.
        /// Scheduler.Proto.TaskRun is a struct, so every Get writes through ref into ev.
        /// </summary>
        protected static Scheduler.Proto.TaskRun GetTaskRun(SQLite.SQLiteConnection dbc, long id)
        {
            var ev = new Scheduler.Proto.TaskRun();

            dbc.Find<Tables.TaskRun>(id).Get(ref ev);
            dbc.Find<TaskRunHeader>(id).Get(ref ev);
            dbc.Find<TaskRunState>(id).Get(ref ev);

            return ev;
        }

        /// <summary>
        /// Internal-level messages are filtered out in SQL, and ordering by When gives the oldest
        /// message first. Each row is then read again by id to build the proto.
        /// </summary>
        protected static List<TaskRunMessage> GetTaskRunMessages(SQLite.SQLiteConnection dbc, string taskRunUuid)
        {
            return dbc.Table<Tables.TaskRunMessage>()
                      .Where(rec => rec.TaskRunUuid == taskRunUuid && rec.Level != MessageLevel.Internal)
                      .OrderBy(rec => rec.When)
                      .ToList()
                      .Select(r => GetTaskRunMessage(dbc, r.Id))
                      .ToList();
        }

        protected static TaskRunMessage GetTaskRunMessage(SQLite.SQLiteConnection dbc, long id)
        {
            var ev = new TaskRunMessage();
            dbc.Find<Tables.TaskRunMessage>(id).Get(ref ev);

            return ev;
        }

        /// <summary>
        /// Both the event header and the body are read with Find and applied directly, so both rows
        /// are expected to exist for this id.
        /// </summary>
        protected TaskRunEventArgs GetTaskRunEvent(SQLite.SQLiteConnection dbc, long id)
        {
            var ev = new TaskRunEventArgs();
            dbc.Find<TaskRunEvent>(id).Get(ref ev);

            dbc.Find<TaskRunEventBody>(id).Get(ref ev);

            return ev;
        }

        /// <summary>
        /// The result is lazy: the table is read now, but the per-run loading and filtering run
        /// only when the caller enumerates it, so dbc must still be open then.
        /// </summary>
        protected static IEnumerable<Scheduler.Proto.TaskRun> GetTimedOutTaskRuns(
            SQLite.SQLiteConnection dbc, TimeSpan timeSpan)
        {
            // The cutoff is local time minus the span. With a span of 30 minutes at 12:00, the
            // cutoff is 11:30, so a run still queued for 11:00 is timed out and one for 11:45 is
            // not.
            DateTime timeout = DateTime.Now - timeSpan;
            
            return dbc.Table<Tables.TaskRun>()
                      .ToList()
                      .Select(r => GetTaskRun(dbc, r.Id))
                      .Where(e => e.State.State == TaskRunStateEnum.Queued && e.Header.ScheduledTime < timeout);
        }
    }
}
