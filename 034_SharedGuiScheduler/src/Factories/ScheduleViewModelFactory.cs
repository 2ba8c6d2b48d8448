/*
 * Turns a stored ITaskSchedule into a ScheduleViewModel. CreateFromTaskData copies the enabled
 * flag and end date, then reads only the first trigger. It dispatches on that trigger's concrete
 * type to one of three overloads, each filling the matching sub-view-model. Unsupported schedules
 * and unrecognised trigger types yield a view model with IsSupportedVersion = false.
 */
using System.Linq;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Factories;

public class ScheduleViewModelFactory: BaseViewModelFactory<ScheduleViewModel, ITaskSchedule>
{
    /// <summary>
    /// The argument is ignored; callers in this document pass null.
    /// </summary>
    public override ScheduleViewModel CreateEmpty(ITaskSchedule taskSchedule)
    {
        return new ScheduleViewModel();
    }
    public override ScheduleViewModel CreateFromTaskData(ITaskSchedule taskSchedule)
    {
        if (taskSchedule.IsUnsupported())
        {
            return new ScheduleViewModel { IsSupportedVersion = false };
        }
        var schedule = taskSchedule.Cast<Schedule>();
        // The end date is displayed one day earlier than stored, so a stored day 11 shows as day
        // 10.
        var scheduleViewModel = new ScheduleViewModel
                                {
                                    RunAutomatically = schedule.Enabled,
                                    EndDateEnabled = schedule.EndDate.HasValue,
                                    EndDate = schedule.EndDate.HasValue? schedule.EndDate.Value.AddDays(-1) : null,
                                };
        var triggers = schedule.Triggers;
        // An empty trigger list or a null first trigger keeps the default schedule type but
        // preserves the enabled flag and end date.
        if (!triggers.Any())
        {
            return scheduleViewModel;
        }
        // Only the first trigger is used; any further triggers are ignored.
        var trigger = triggers.FirstOrDefault();
        if(trigger is null)
        {
            return scheduleViewModel;
        }
        scheduleViewModel.SelectedScheduleType = trigger.Type;
        switch (trigger)
        {
            case OneTime oneTime:
                SetScheduleFromTrigger(scheduleViewModel.CustomDatesVm, oneTime);
                break;
            case Weekly weekly:
                SetScheduleFromTrigger(scheduleViewModel.WeeklyVm, weekly);
                break;
            case BiWeekly biWeekly:
                SetScheduleFromTrigger(scheduleViewModel.BiWeeklyVm, biWeekly);
                break;
            default:
                // An unrecognised trigger type returns a fresh unsupported view model, discarding
                // RunAutomatically, EndDate and the schedule type set above.
                return new ScheduleViewModel() { IsSupportedVersion = false };
        }

        return scheduleViewModel;
    }

    /// <summary>
    /// Produces one row per RunAt entry, splitting it into a date and a time of day.
    /// </summary>
    private static void SetScheduleFromTrigger(ScheduleCustomDatesViewModel vm, OneTime oneTime)
    {
        // Clearing first prevents duplicated rows if the same view model is filled twice.
        vm.Schedule.Clear();
        foreach (var dateTime in oneTime.TriggerData.RunAt)
        {
            var schedule = new ScheduleDataViewModel(TriggerType.OneTimeTrigger, vm.RemoveScheduleDataCommand)
                           {
                               ReferenceDate = dateTime.Date,
                               Time = dateTime.TimeOfDay
                           };
            vm.Schedule.Add(schedule);
        }
    }

    private static void SetScheduleFromTrigger(ScheduleWeeklyViewModel vm, Weekly weekly)
    {
        var data = weekly.TriggerData;
        foreach (var weekDay in vm.WeekDays)
        {
            // A day is checked when its flag overlaps the stored mask; for example, a mask of
            // Monday|Wednesday checks just those two entries.
            weekDay.IsChecked = (weekDay.Day & data.DaysOfTheWeek) != DaysOfTheWeek.None;
        }

        vm.Schedule.Clear();
        // Each stored time becomes a row that shares the trigger's single ReferenceDate.
        foreach (var timeSpan in data.Times)
        {
            var schedule = new ScheduleDataViewModel(TriggerType.WeeklyTrigger, vm.RemoveScheduleDataCommand)
                           {
                               ReferenceDate = data.ReferenceDate,
                               Time = timeSpan
                           };
            vm.Schedule.Add(schedule);
        }
    }
    /// <summary>
    /// Fills days and times the same way as the weekly overload, then derives which bi-weekly
    /// occurrence comes next from the reference date.
    /// </summary>
    private static void SetScheduleFromTrigger(ScheduleBiWeeklyViewModel vm, BiWeekly biWeekly)
    {
        var data = biWeekly.TriggerData;
        foreach (var weekDay in vm.WeekDays)
        {
            weekDay.IsChecked = (weekDay.Day & data.DaysOfTheWeek) != DaysOfTheWeek.None;
        }

        vm.Schedule.Clear();
        foreach (var timeSpan in data.Times)
        {
            var schedule = new ScheduleDataViewModel(TriggerType.BiWeeklyTrigger, vm.RemoveScheduleDataCommand)
                           {
                               ReferenceDate = data.ReferenceDate,
                               Time = timeSpan
                           };
            vm.Schedule.Add(schedule);
        }

        // GetNextReferenceDates supplies the next and upcoming dates and which of the two the
        // reference date corresponds to. All three values are copied onto the view model.
        var nextDates = vm.GetNextReferenceDates(biWeekly.TriggerData.ReferenceDate);
        vm.NextDate = nextDates.Next;
        vm.UpcomingDate = nextDates.Upcoming;
        vm.ReferenceDateType = nextDates.WhichOne;
    }
}
