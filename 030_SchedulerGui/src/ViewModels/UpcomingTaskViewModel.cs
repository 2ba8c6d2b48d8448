/*
 * View model for one scheduled occurrence of a task in the upcoming list. The constructor copies
 * display data from the task. It marks the occurrence skipped when a skip condition matches its
 * exact time. It also registers a callback that fills in the project name once the provider has
 * loaded its item. Equality and hashing use the task plus the scheduled time, so the same task at
 * two times gives two distinct items.
 */
using System;
using System.Linq;
using static amazon.lib.RevisionControl;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Extensions;
using SharedGui.ViewModels;

namespace Scheduler.Gui.ViewModels;

public class UpcomingTaskViewModel : BaseViewModel, IEquatable<UpcomingTaskViewModel>
{
    public UpcomingTaskViewModel(UpcomingTask task, ProjectItemProvider projectItemProvider)
    {
        Task = task.Task;
        ScheduledDateTime = task.ScheduledTime;

        TaskName = Task.DisplayName.Value;
        TaskType = Task.Header.Type;
        AverageDuration = Task.Statistics.AverageDuration;

        // Unsupported skip conditions are treated as not skipped; otherwise a condition's time
        // must equal ScheduledDateTime to the tick.
        IsSkipped = !task.Task.SkipConditions.IsUnsupported()
                    && task.Task.SkipConditions.Cast<SkipConditionsView>().Conditions.Any(c => c.SkipDateTime == ScheduledDateTime);
        
        projectItemProvider.AddOnLoadedOrInvoke(
            (_, item) =>
            {
                // A loaded but null item means the project could not be reached.
                ProjectName = item?.Title ?? PellaTia.Resources.ProjectInaccessible;
            });
        ProjectItemProvider = projectItemProvider;
    }

    public ProjectItemProvider ProjectItemProvider { get; }
    
    public ISchedulerTask Task { get; }
    
    public DateTime ScheduledDateTime { get; }

    public DateTime ScheduledDate => ScheduledDateTime.Date;

    public TimeSpan ScheduledTime => ScheduledDateTime.TimeOfDay;

    public string ScheduledTimeString => ScheduledDateTime.ToString("t");

    public string ScheduledDateTimeString =>
        (ScheduledDate + ScheduledTime).Format(SchedulerDateTimeFormatter.NoYearWithComma);
    
    public string TaskName { get; }

    public string ProjectName
    {
        get
        {

            // Until the load callback sets the name, the getter caches the provider's current
            // title or the loading placeholder; the callback's SetField later replaces it.
            return _projectName ??= ProjectItemProvider.ProjectItem?.Title ?? PellaTia.Resources.LoadingProject;
        }
        private set => SetField(ref _projectName, value);
    }

    public TaskType TaskType { get; }

    public string TaskTypeString => BaseSchedulerTask.GetTaskTypeString(Task.Header.Type, Task.Data.Value);

    public TimeSpan AverageDuration { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsSkipped
    {
        get => _isSkipped;
        set => SetField(ref _isSkipped, value);
    }

    public bool Equals(UpcomingTaskViewModel other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Task.Equals(other.Task) && ScheduledDateTime.Equals(other.ScheduledDateTime);
    }

    public override bool Equals(object obj)
    {
        // Requires the exact same runtime type, so a derived instance never equals a base one.
        return obj is not null
            && (ReferenceEquals(this, obj) || obj.GetType() == GetType() && Equals((UpcomingTaskViewModel)obj));
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Task, ScheduledDateTime);
    }

    private string _projectName;
    private bool _isSelected;
    private bool _isSkipped;
}
