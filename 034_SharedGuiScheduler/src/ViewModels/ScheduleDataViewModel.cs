using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using PellaTia;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Extensions;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels;

/// <summary>
/// Represents ViewModel for time and/or date component for weekly and biweekly
/// schedules and for year, month and day for custom dates schedules.
/// </summary>
public class ScheduleDataViewModel
    : BaseViewModel, INotifyDataErrorInfo, IComparable<ScheduleDataViewModel>
{
    private readonly ErrorsViewModel _errorsVm;
    private DateTime? _referenceDate;
    private TimeSpan _time;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduleDataViewModel"/> class.
    /// </summary>
    public ScheduleDataViewModel()
        : this(TriggerType.WeeklyByDaysOfTheWeek, new Command<ScheduleDataViewModel>(
            (ScheduleDataViewModel _) => { }))
    {

    }

    public Guid Id { get; init; } = Guid.NewGuid();

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public event EventHandler? ReferenceDateChanged;

    public event EventHandler? TimeChanged;
    
    public event EventHandler? BlackoutDatesChanged;

    /// <summary>
    /// Represents a value indicating whether an item has validation errors.
    /// </summary>
    public bool HasErrors => _errorsVm.HasErrors;

    /// <summary>
    /// Represents a type of schedule, for example, custom rates, weekly, biweekly.
    /// </summary>
    public TriggerType Type { get; }

    /// <summary>
    /// A new item counts as unique until the owner says otherwise, so it starts without a duplicate
    /// error.
    /// </summary>
    private bool _isUnique = true;
    public bool IsUnique
    {
        get => _isUnique;
        set
        {
            SetField(ref _isUnique, value);
            // Both the Time and ReferenceDate errors are cleared first, so toggling uniqueness
            // back to true removes a duplicate error from either property.
            _errorsVm.ClearErrors(nameof(Time));
            _errorsVm.ClearErrors(nameof(ReferenceDate));

            // Weekly and biweekly items differ only by time, so the duplicate error goes on Time;
            // custom date items go on ReferenceDate.
            if (!value && Type is TriggerType.WeeklyByDaysOfTheWeek
                           or TriggerType.BiWeeklyByDaysOfTheWeek)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_NotUniqueTimeEntryError,
                    nameof(Time));
                return;
            }

            if (!value && Type == TriggerType.CustomDates)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_NotUniqueDateTimeEntryError,
                    nameof(ReferenceDate));
            }
        }
    }

    /// <summary>
    /// Represents a command to be used for removing this item.
    /// </summary>
    public Command<ScheduleDataViewModel> RemoveCommand { get; }

    private IList<CalendarDateRange> _blackoutDates = SharedGui.Extensions.DateTimeExtensions.GetBlackoutDates();
    /// <summary>
    /// Represents a date selected in for custom dates schedules and for weekly and biweekly
    /// schedules, the date is set when user selects days of a week.
    /// </summary>
    public DateTime? ReferenceDate
    {
        get => _referenceDate;
        set
        {
            _errorsVm.ClearErrors(nameof(ReferenceDate));
            if (value == null)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_SelectDateErrorMessage,
                    nameof(ReferenceDate));
            }
            else if (value < DateTime.Today)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_PastDateError,
                    nameof(ReferenceDate));
            }
            // A null date becomes DateTime.MinValue here, so the blackout ranges are always
            // computed from a concrete date.
            BlackoutDates = value.GetValueOrDefault().GetBlackoutDates();
            if (SetField(ref _referenceDate, value))
            {
                // Reassigning Time re-runs the past-time check against the new date. Time's setter
                // assigns ReferenceDate back only when the time actually changes, so the two
                // setters cannot recurse endlessly.
                Time = _time;
                ReferenceDateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Represents the time selected.
    /// </summary>
    public TimeSpan Time
    {
        get => _time;
        set
        {
            _errorsVm.ClearErrors(nameof(Time));
            // This applies only to custom dates. If ReferenceDate is null, the sum is null and the
            // comparison is false, so no past-time error is added; the missing date is reported by
            // ReferenceDate instead.
            if (Type == TriggerType.CustomDates && ReferenceDate + value <= DateTime.Now)
            {
                _errorsVm.AddError(Resources.Scheduler_Schedule_PastTimeError, nameof(Time));
            }

            // When the value is unchanged, this returns before re-validating the date, which
            // avoids a loop with the ReferenceDate setter.
            if (!SetField(ref _time, value)) return;

            ReferenceDate = _referenceDate;
            TimeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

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
    /// Validates user input for custom dates, weekly and biweekly schedule items.
    /// </summary>
    /// <returns>True if user input is valid, otherwise false.</returns>
    public bool IsValid()
    {
        // Self-assignment re-runs both setters' validation on the current values, even if the user
        // never touched them.
        ReferenceDate = _referenceDate;
        Time = _time;

        return !HasErrors;
    }

    /// <summary>
    /// Compares the current instance with another object of the same type and returns
    /// a value that indicates whether the current instance is equal to the other.
    /// </summary>
    /// <param name="other">An object to compare with this instance.</param>
    /// <returns>True, if items are the same, otherwise false.</returns>
    public bool IsSameAs(ScheduleDataViewModel other)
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

        // Dates are compared by day only, so two items on the same day with the same Time are the
        // same even if their stored clock parts differ.
        if (Type == other.Type && Time == other.Time &&
            ReferenceDate?.Date == other.ReferenceDate?.Date)
        {
            return ReferenceDate == null && other.ReferenceDate == null ||
                   ReferenceDate != null && ReferenceDate?.Date == other.ReferenceDate?.Date;
        }

        return false;
    }

    /// <inheritdoc />
    public int CompareTo(ScheduleDataViewModel? other)
    {
        if (ReferenceEquals(this, other))
        {
            return 0;
        }

        if (other == null)
        {
            return 1;
        }

        // A null ReferenceDate sorts before any date. Ties fall back to Time and then Id, so two
        // distinct items never compare as 0.
        var dateCompare = Nullable.Compare(ReferenceDate, other.ReferenceDate);
        if (dateCompare != 0)
        {
            return dateCompare;
        }

        var timeCompare = Time.CompareTo(other.Time);
        return timeCompare != 0 ? timeCompare : Id.CompareTo(other.Id);
    }

    /// <summary>
    /// Updates the reference date to comply with scheduled days of the week.
    /// </summary>
    /// <param name="days">Indicates days of the week that should be set for task execution.</param>
    public void UpdateReferenceDate(DaysOfTheWeek days)
    {
        if (Type != TriggerType.WeeklyByDaysOfTheWeek)
        {
            return;
        }

        // With no weekday selected, the date is cleared, and that raises the select-date error.
        if (days == DaysOfTheWeek.None)
        {
            ReferenceDate = null;
            return;
        }

        // Any non-empty day selection just stamps the current moment; the weekdays themselves are
        // carried separately by the weekly trigger.
        ReferenceDate = DateTime.Now;
    }

    /// <summary>
    /// Clears all errors.
    /// </summary>
    public void ClearErrors()
    {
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

    public ScheduleDataViewModel(TriggerType type, Command<ScheduleDataViewModel> removeCommand)
    {
        Type = type;
        RemoveCommand = removeCommand;
        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    /// <summary>
    /// This maps 0 to 12 and 13..23 to 1..11. For example, 15 becomes 3 and 0 becomes 12.
    /// </summary>
    private static int Convert24To12Hours(int hours)
    {
        if (hours == 0)
        {
            return 12;
        }

        return hours > 12 ? hours - 12 : hours;
    }

    private static int Convert12To24Hours(int hours, bool isPm)
    {
        // 12 maps to 0 whatever isPm is, so 12 PM also gives 0. Otherwise PM adds 12, so 3 PM
        // gives 15.
        if (hours == 12)
        {
            return 0;
        }

        return isPm ? hours + 12 : hours;
    }

    /// <summary>
    /// Errors are re-raised with this item as sender, so listeners see the data item rather than
    /// the inner errors object.
    /// </summary>
    private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        ErrorsChanged?.Invoke(this, e);
    }
}
