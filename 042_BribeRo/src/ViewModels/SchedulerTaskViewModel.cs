/*
 * Holds what is shown for one scheduled task. The constructor turns the task's schedule into type
 * and details text once. The link type, button caption, error message and commands are supplied by
 * whoever creates the instance.
 */
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using SharedGui.Scheduler.ViewModels;
using System;
using System.Windows.Input;

namespace BribeRo.ViewModels;

public abstract class SchedulerTaskViewModel<TLinkType> : TaskViewModel where TLinkType : Enum
{
    protected SchedulerTaskViewModel(ISchedulerTask task, TaskRun lastTaskRun) : base(task, lastTaskRun)
    {
        ScheduleType = task.Schedule.Value.GetScheduleTypeString();
        ScheduleDetails = task.Schedule.Value.GetScheduleDetailsString();
    }

    public ExportTask ExportTask => (ExportTask)Task;

    /// <summary>
    /// An error is reported only when a non-empty ErrorMessage was set.
    /// </summary>
    public override bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public TLinkType LinkType { get; init; }

    public string ActionButtonName { get; set; }

    public ICommand EditCommand { get; init; }

    public ICommand DeleteCommand { get; init; }

    public ICommand DuplicateCommand { get; init; }

    public ICommand ActionButton { get; init; }

    public string ScheduleType { get; }

    public string ScheduleDetails { get; }

    public string ErrorMessage { get; init; }
}
