/*
 * Tracks which weekdays are checked and a schedule of time entries for a weekly task, and turns
 * them into a single weekly trigger. Checking or unchecking a day revalidates the day selection
 * and restamps every entry's reference date through UpdateReferenceDate. Entries added to the
 * schedule later are stamped the same way. GetTaskTriggers combines the earliest reference date,
 * the entry times in ascending order and the flags of the checked days into one Weekly trigger.
 */
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Helpers;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Weekly = Scheduler.Library.Triggers.Weekly;

namespace SharedGui.Scheduler.ViewModels;

/// <summary>
/// Represents the ViewMdoel for weekly task execution.
/// </summary>
public class ScheduleWeeklyViewModel : ScheduleBaseViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduleWeeklyViewModel"/> class.
    /// </summary>
    public ScheduleWeeklyViewModel()
    {
        // ToList runs the lazy GetWeekDays at once, so every day's change handler is attached
        // here, before any schedule data exists.
        WeekDays = GetWeekDays().ToList();
        CreateScheduleData();
        // Subscribed after CreateScheduleData, so collection changes made during that call do not
        // pass through Schedule_OnCollectionChanged.
        Schedule.CollectionChanged += Schedule_OnCollectionChanged;
    }

    /// <summary>
    /// Represents list of days grouped by times a task to be executed.
    /// </summary>
    public List<WeekDay> WeekDays { get; }

    /// <summary>
    /// Represents chosen days of the week to execute a task with that schedule.
    /// </summary>
    public DaysOfTheWeek SelectedDays => WeekDays.Where(w => w.IsChecked)
        .Aggregate(DaysOfTheWeek.None, (curr, weekDay) => curr | weekDay.Day);

    protected override TriggerType TriggerType => TriggerType.WeeklyByDaysOfTheWeek;

    /// <summary>
    /// Validates user input.
    /// </summary>
    /// <returns>True if user input is valid, otherwise false.</returns>
    public override bool IsValid()
    {
        // Base validation runs first and its result is kept, so the day check below is still made
        // when it fails and both sets of errors are in place.
        var baseValid = base.IsValid();

        ErrorsVm.ClearErrors(nameof(SelectedDays));
        if (WeekDays.All(w => !w.IsChecked))
        {
            ErrorsVm.AddError(PellaTia.Resources.Scheduler_Schedule_DayOfWeekErrorMessage,
                nameof(SelectedDays));
        }
        
        // Raised so bindings on SelectedDays refresh after its errors have been rebuilt.
        OnPropertyChanged(nameof(SelectedDays));
        return !HasErrors && baseValid;
    }

    /// <summary>
    /// Runs lazily as an iterator, so its exceptions surface only when the result is enumerated;
    /// ScheduleViewModel.GetTaskTriggers does that with ToList inside its try block. It yields
    /// nothing for an empty schedule and at most one trigger.
    /// </summary>
    public IEnumerable<ITaskTrigger> GetTaskTriggers()
    {
        if (!Schedule.Any())
        {
            yield break;
        }

        // SelectedDays ORs the checked days' flags, e.g. Monday and Friday checked gives Monday |
        // Friday, and none checked gives None.
        if (SelectedDays == DaysOfTheWeek.None)
        {
            throw new InvalidOperationException("No day(s) of the week are chosen");
        }

        // Min over nullable dates skips nulls, so this is null only when every entry lacks a
        // reference date.
        var earliestDate = Schedule.Min(t => t.ReferenceDate);
        if (earliestDate == null)
        {
            throw new InvalidOperationException("Date cannot be unset");
        }
        yield return new Weekly(earliestDate.Value, Schedule.Select(t => t.Time).OrderBy(t => t),
            SelectedDays);
    }

    public bool IsSameAs(ScheduleWeeklyViewModel? other)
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

        var comparer = new ScheduleDataViewModelComparer();
        // Order-sensitive: the same entries in a different order compare as unequal.
        if (Schedule.SequenceEqual(other.Schedule, comparer))
        {
            return SelectedDays.Equals(other.SelectedDays);
        }

        return false;
    }

    private IEnumerable<WeekDay> GetWeekDays()
    {
        foreach (var weekDay in WeekDay.GetAllDays())
        {
            weekDay.PropertyChanged += WeekDay_IsCheckedChanged;
            yield return weekDay;
        }
    }

    private void UpdateScheduleReferenceDate()
    {
        foreach (var scheduleItem in Schedule)
        {
            scheduleItem.UpdateReferenceDate(SelectedDays);
        }
    }

    private void Schedule_OnCollectionChanged(object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for changes that add nothing, such as a removal or a reset.
        if (e.NewItems == null)
        {
            return;
        }
        
        foreach (var item in e.NewItems.OfType<ScheduleDataViewModel>())
        {
            item.UpdateReferenceDate(SelectedDays);
        }
    }

    private void WeekDay_IsCheckedChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not WeekDay) return;
        // Other WeekDay property changes are ignored; the error refresh below mirrors the day
        // check in IsValid.
        if (e.PropertyName != nameof(WeekDay.IsChecked)) return;
        ErrorsVm.ClearErrors(nameof(SelectedDays));

        if (WeekDays.All(w => !w.IsChecked))
        {
            ErrorsVm.AddError(PellaTia.Resources.Scheduler_Schedule_DayOfWeekErrorMessage,
                nameof(SelectedDays));
        }
        OnPropertyChanged(nameof(SelectedDays));

        // Done after the error update so each entry sees the new day flags: with no day checked
        // weekly entries lose their date, otherwise they are set to the current time.
        UpdateScheduleReferenceDate();
    }
}
