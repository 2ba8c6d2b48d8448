/*
 * Carries the state of one run of a scheduled task. It reads name, type, trigger and uuid from the
 * wrapped TaskRun and exposes the connector, progress reporter, messages, statistics and export
 * data to the run's steps. The constructor attaches a log stream named after the task type and
 * starts DontSleeper in the background. Dispose detaches that log and marks the run ended.
 * AddMessage stores a message, writes it to the log and forwards it to the cache worker.
 */
using Scheduler.Library.Cache;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Export.Steps;
using Scheduler.Library.Tasks.UserMessages;
using Scheduler.Proto;
using ralveto.DataModels;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using ralveto;

namespace Scheduler.Library.Tasks.RunContext;

/// A run can be repeated
public class TaskRunContext : ITaskRunContext, IDisposable
{
    public List<IUserMessage> UserMessages { get; } = new();
    public TaskStats Stats { get; } = new();
    public List<string> NonBlockingErrorsDuringExport { get; } = new();

    public TaskRunContext(TaskRun taskRun, IEvvirelConnector evvirel, IProgressReporter progressReporter)
    {
        // This must come first, because the TaskType switch below reads through CurrentTaskRun.
        CurrentTaskRun = taskRun;
        
        Evvirel = evvirel;
        ProgressReporter = progressReporter;

        // Export, Import and ClashDetection get their own log names. Any other type shares
        // "scheduler_task".
        var logName = TaskType switch
                      {
                          TaskType.Export      => "scheduled_publish",
                          TaskType.Import      => "scheduled_import",
                          TaskType.ClashDetection => "scheduled_cd",
                          _             => "scheduler_task"
                      };
        NightExportLog = LogHelper.AttachLog(logName);

        // DontSleeper is started without awaiting it. Its task is discarded, so its failures do
        // not surface in the constructor.
        _ = DontSleeper.Run(this).ConfigureAwait(false);
    }

    public TaskRun CurrentTaskRun { get; }

    public string TaskName => CurrentTaskRun.TaskName;
    public TaskType TaskType => CurrentTaskRun.TaskType;
    public TaskRunTriggerKind TriggerKind => CurrentTaskRun.TriggerKind;
    #region RevitovExportLog
    public LogHelper.LogStreamInfo NightExportLog { get; set; }
    #endregion RevitovExportLog
    #region ITaskContext
    public Context Context { get; init; }
    public string TaskRunUuid => CurrentTaskRun.Uuid;
    public IEvvirelConnector Evvirel { get; }
    public IProgressReporter ProgressReporter { get; }

    /// <summary>
    /// Context is set by an object initializer, not the constructor, so IsAborted reflects its
    /// token only once Context is supplied.
    /// </summary>
    public bool IsAborted => Context.CancellationToken.IsCancellationRequested;
    public bool IsEnded { get; private set; }
    public bool FailedOnTimeout { get; set; }
    public TimeSpan LimitRunTime { get; set; }
    public TimeSpan TimeoutLoadingCad { get; set; }
    public CadMergeData? CadMergeData { get; set; }
    public DorviLin.AppCadMirrorClient? AppCad { get; set; }
    public ExportArgs? ExportArgs { get; set; }
    public ICacheWorker CacheMaster { get; init; }
    #endregion ITaskContext

    public void Dispose()
    {
        LogHelper.DetachLog(NightExportLog);

        // This is the only place IsEnded becomes true.
        IsEnded = true;
    }

    /* Эти ошибки - не ошибки, которые блокируют выгрузку.
     * Тем не менее, их нужно показать пользователю. */
    public void MarkCurrentTaskAsPartiallyFailed(string message)
    {
        // Messages are appended as given. Duplicates are kept.
        NonBlockingErrorsDuringExport.Add(message);
    }

    // moved here from ITaskRunContext (net48 has no default interface members)
    public void AddMessage(MessageLevel level, LocalizedString value, LocalizedString description = null)
    {
        var message = new TaskRunMessage(TaskRunUuid, level, value, description);
        UserMessages.Add(message);

        amazon.lib.Log.Write($"{nameof(AddMessage)}: {message}");

        // The message is sent under a separate Context. The cache call is not awaited, so
        // AddMessage returns before the cache has handled the message.
        var context = new Context("AddMessageToTaskRun");
        CacheMaster.OnTaskRunEventAsync(context, new TaskRunEventArgs
        {
            Operation = TaskRunOperationType.SetMessage, 
            Message = message.ToProto()
        });
    }
}
