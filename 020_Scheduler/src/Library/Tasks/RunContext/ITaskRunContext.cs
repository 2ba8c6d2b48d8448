using Scheduler.Library.Cache;
using Scheduler.Library.Tasks.UserMessages;
using Scheduler.Proto;
using ralveto;
using ralveto.DataModels;
using vim;
using vim.AppOp;

namespace Scheduler.Library.Tasks.RunContext;

/// A task may have several different runs.
public interface ITaskRunContext
{
    /// <summary>
    /// Its cancellation token drives IsAborted in the run context.
    /// </summary>
    public Context Context { get; }

    public string TaskRunUuid { get; }

    public string TaskName { get; }
    public TaskRunTriggerKind TriggerKind { get; }

    public IEvvirelConnector Evvirel { get; }
    public List<IUserMessage> UserMessages { get; }
    public IProgressReporter ProgressReporter { get; }

    public bool IsAborted { get; }
    public bool IsEnded { get; }
    public bool FailedOnTimeout { get; }
    /// Таймаут конкретно для сегмета загрузки CAD.
    public TimeSpan TimeoutLoadingCad { get; set; }

    // Максимальное время выполнения всей задачи.
    public TimeSpan LimitRunTime { get; }
    public TaskStats Stats { get; }


    // net48 has no default interface members: the body is in TaskRunContext.AddMessage
    public void AddMessage(MessageLevel level, LocalizedString value, LocalizedString description = null);

    CadMergeData? CadMergeData { get; set; }
    DorviLin.AppCadMirrorClient? AppCad { get; set; }
    ExportArgs? ExportArgs { get; set; }
    ICacheWorker CacheMaster { get; }

    /* Эти ошибки - не ошибки, которые блокируют выгрузку.
     * Тем не менее, их нужно показать пользователю. */
    List<string> NonBlockingErrorsDuringExport { get; }
}
