using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using PellaTia;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Extensions;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels;

/// <summary>
/// Represents the data view model for the ScheduleControl
/// </summary>
public class ScheduleViewModel : BaseViewModel, INotifyDataErrorInfo
{
    private readonly ErrorsViewModel _errorsVm;
    private DateTime? _endDate;
    private bool _endDateEnabled;
    private bool _isReadOnly;
    
    public bool IsSupportedVersion { get; init; } = true;

    /// <summary>
    /// Represents the types of schedule explanation provided to the user.
    /// </summary>
    public Dictionary<TriggerType, string> ScheduleTypes { get; } = new()
    {
        { TriggerType.CustomDates, Resources.Scheduler_Schedule_CustomDatesScheduleName },
        { TriggerType.WeeklyByDaysOfTheWeek, Resources.Scheduler_Schedule_WeeklyScheduleName },
        { TriggerType.BiWeeklyByDaysOfTheWeek, Resources.Scheduler_Schedule_BiWeeklyScheduleName }
    };

    private TriggerType _selectedScheduleType = TriggerType.WeeklyByDaysOfTheWeek;
    private bool _runAutomatically = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduleViewModel"/> class.
    /// </summary>
    public ScheduleViewModel()
    {
        CustomDatesVm = new ScheduleCustomDatesViewModel();
        // All three child view models forward their error changes through this view model, so one
        // control can listen for every schedule type.
        CustomDatesVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;

        WeeklyVm = new ScheduleWeeklyViewModel();
        WeeklyVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;

        BiWeeklyVm = new ScheduleBiWeeklyViewModel();
        BiWeeklyVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;

        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    /// <summary>
    /// Occurs when the validation errors have changed for a property or for the entire entity.
    /// </summary>
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public event EventHandler? BlackoutDatesChanged;

    /// <summary>
    /// Represents the ViewModel to create MVResults (custom execution dates, with a max of five).
    /// </summary>
    public ScheduleCustomDatesViewModel CustomDatesVm { get; private set; }

    /// <summary>
    /// Represents the ViewModel to create weekly schedules (days of the week, timespan).
    /// </summary>
    public ScheduleWeeklyViewModel WeeklyVm { get; private set; }

    /// <summary>
    /// Represents the ViewModel to create biweekly schedules (days of the week, timespan).
    /// </summary>
    public ScheduleBiWeeklyViewModel BiWeeklyVm { get; private set; }

    /// <summary>
    /// Represents a value indicating whether an item has validation errors.
    /// </summary>
    public bool HasErrors => _errorsVm.HasErrors || SelectedScheduleType switch
    {
        TriggerType.CustomDates => CustomDatesVm.HasErrors,
        TriggerType.WeeklyByDaysOfTheWeek => WeeklyVm.HasErrors,
        TriggerType.BiWeeklyByDaysOfTheWeek => BiWeeklyVm.HasErrors,
        _ => false
    };

    /// <summary>
    /// Represents selected schedule type. The default type is a weekly schedule.
    /// </summary>
    public TriggerType SelectedScheduleType
    {
        get => _selectedScheduleType;
        set => SetField(ref _selectedScheduleType, value);
    }

    /// <summary>
    /// Represents a value indicating whether a task will be started automatically
    /// or only by user assistance.
    /// </summary>
    public bool RunAutomatically
    {
        get => _runAutomatically;
        set => SetField(ref _runAutomatically, value);
    }

    /// <summary>
    /// Represents an end date of a task execution.
    /// </summary>
    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            _errorsVm.ClearErrors(nameof(EndDate));
            if (EndDateEnabled && value == null)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_EnterEndDateErrorMessage, 
                    nameof(EndDate));
            }
            
            // A null end date becomes DateTime.MinValue here, so the blackout ranges are always
            // computed from a concrete date.
            BlackoutDates = value.GetValueOrDefault().GetBlackoutDates();
            SetField(ref _endDate, value);
        }
    }
    
    /// <summary>
    /// Represents a value indicating whether an end date of a schedule is enabled.
    /// </summary>
    public bool EndDateEnabled
    {
        get => _endDateEnabled;
        set
        {
            SetField(ref _endDateEnabled, value);
            // Turning the end date on or off drops any stale "enter end date" error. Validation
            // adds it again only when IsValid runs.
            _errorsVm.ClearErrors(nameof(EndDate));
        }
    }
    
    private IList<CalendarDateRange> _blackoutDates = SharedGui.Extensions.DateTimeExtensions.GetBlackoutDates();
    /// <summary>
    /// Represents a list of dates that cannot be selected for a schedule.
    /// </summary>
    public IList<CalendarDateRange> BlackoutDates
    {
        get => _blackoutDates;
        set
        {
            SetField(ref _blackoutDates, value);
            BlackoutDatesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Represents a value indicating whether this view control should use read-only mode for
    /// exhibited controls.
    /// </summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            SetField(ref _isReadOnly, value); 
            // Read-only mode is pushed to all three children, not just the selected one, so
            // switching type keeps the same mode.
            CustomDatesVm.IsReadOnly = value;
            WeeklyVm.IsReadOnly = value;
            BiWeeklyVm.IsReadOnly = value;
        }
    }
    
    /// <summary>
    /// Validates user input.
    /// </summary>
    /// <returns>True if user input is valid, otherwise false.</returns>
    public bool IsValid()
    {
        // A schedule that does not run automatically is always valid, and nothing else is checked.
        if (!RunAutomatically) return true;

        // Custom dates never use an end date, so the end-date check is skipped for them.
        // Self-assignment re-runs the setter's validation.
        if (EndDateEnabled && SelectedScheduleType != TriggerType.CustomDates)
        {
            EndDate = _endDate;
        }
        else
        {
            _errorsVm.ClearErrors(nameof(EndDate));
        }

        // The child is validated before HasErrors is read, so the result includes errors added
        // during this call.
        var internalSchedulesValid = SelectedScheduleType switch
        {
            TriggerType.CustomDates => CustomDatesVm.IsValid(),
            TriggerType.WeeklyByDaysOfTheWeek => WeeklyVm.IsValid(),
            TriggerType.BiWeeklyByDaysOfTheWeek => BiWeeklyVm.IsValid(),
            _ => false
        };

        return !HasErrors && internalSchedulesValid;
    }

    /// <summary>
    /// Gets the data for the specific schedule (Custom Dates, Weekly or Bi-Weekly)
    /// </summary>
    /// <returns>The data for the active execution schedule</returns>
    public Schedule GetSchedule()
    {
        return new Schedule
        {
            Enabled = RunAutomatically,
            EndDate = SelectedScheduleType == TriggerType.CustomDates || !EndDateEnabled
                ? null
                : EndDate?.AddDays(1),
            Triggers = GetTaskTriggers()
        };
    }
    
    /// <summary>
    /// Compares the current instance with another object of the same type and returns
    /// a value that indicates whether the current instance is equal to the other.
    /// </summary>
    /// <param name="other">An object to compare with this instance.</param>
    /// <returns>True, if items are the same, otherwise false.</returns>
    public bool IsSameAs(ScheduleViewModel? other)
    {
        if (other == null)
        {
            return false;
        }

        if (GetType() != other.GetType())
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return SelectedScheduleType == other.SelectedScheduleType &&
               RunAutomatically == other.RunAutomatically &&
               EndDate.Equals(other.EndDate) &&
               EndDateEnabled == other.EndDateEnabled &&
               CustomDatesVm.IsSameAs(other.CustomDatesVm) &&
               WeeklyVm.IsSameAs(other.WeeklyVm) && BiWeeklyVm.IsSameAs(other.BiWeeklyVm);
    }

    /// <summary>
    /// Clears all validation errors.
    /// </summary>
    public void ClearErrors()
    {
        CustomDatesVm.ClearErrors();
        WeeklyVm.ClearErrors();
        BiWeeklyVm.ClearErrors();
        _errorsVm.Clear();
    }

    /// <summary>
    /// Gets the errors for a specified property or for the entire entity.
    /// </summary>
    /// <param name="propertyName">Name of a property.</param>
    /// <returns>Validation errors for a required property or for the entire entity.</returns>
    public IEnumerable GetErrors(string propertyName)
    {
        return _errorsVm.GetErrors(propertyName);
    }

    private List<ITaskTrigger> GetTaskTriggers()
    {
        try
        {
            return (SelectedScheduleType switch
            {
                TriggerType.CustomDates => CustomDatesVm.GetTaskTriggers(),
                TriggerType.WeeklyByDaysOfTheWeek => WeeklyVm.GetTaskTriggers(),
                TriggerType.BiWeeklyByDaysOfTheWeek => BiWeeklyVm.GetTaskTriggers(),
                _ => throw new ArgumentOutOfRangeException("Type",
                    SelectedScheduleType, "Unknown ScheduleDataViewModel type")
            }).ToList();
        }
        catch (Exception)
        {
            // Trigger-building failures matter only when the schedule is enabled. For a disabled
            // schedule an empty trigger list is saved instead.
            if (RunAutomatically)
            {
                throw;
            }
            return new List<ITaskTrigger>();
        }
    }

    private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        ErrorsChanged?.Invoke(this, e);
    }
}
