/*
 * Computes the next bi-weekly reference dates from the view model's checked weekdays, scheduled
 * times and upcoming date, and hands the calculation to BiWeeklyHelper with the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks.Extensions;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Extensions;

public static class BiWeeklyViewModelExtensions
{
	public static BiWeeklyReferenceDates GetNextReferenceDates(this ScheduleBiWeeklyViewModel vm, DateTime oldReferenceDate)
	{
		// Only checked entries contribute, and each one can expand to several DayOfWeek values.
		List<DayOfWeek> daysOfWeek = vm.WeekDays.Where(d => d.IsChecked).SelectMany(d => d.Day.ToDaysOfWeek()).ToList();
		return BiWeeklyHelper.NextReferenceDates(
			new BiWeeklyReferenceDates(vm.UpcomingDate, SharedGui.Scheduler.Data.Type.ReferenceDateType.Upcoming),
			vm.Schedule.Select(d => d.Time),
			oldReferenceDate,
			daysOfWeek,
			DateTime.Now);
	}
}
