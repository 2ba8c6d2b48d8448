using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Triggers;
using SharedGui.Scheduler.Data.Type;

namespace Scheduler.Library.Extensions;

/// <summary>
/// Start date of the bi-weekly schedule and whether that week is the run week or the off week.
/// </summary>
public record BiWeeklyReferenceDates
{
	public static readonly BiWeeklyReferenceDates Default = new(default, ReferenceDateType.Upcoming);

	public DateTime Upcoming { get; init; }

	public ReferenceDateType WhichOne { get; init; }

	/// <summary>
	/// The time of day is dropped, so Upcoming is always a plain date.
	/// </summary>
	public BiWeeklyReferenceDates(DateTime upcoming, ReferenceDateType whichOne) =>
		(Upcoming, WhichOne) = (upcoming.Date, whichOne);

	/// <summary>
	/// The unset default date stays unset instead of moving forward a week.
	/// </summary>
	public DateTime Next => Upcoming == default ? default : Upcoming.AddDays(7);
}

public static class BiWeeklyHelper
{
	// this just does not update the reference date if no day of week is selected
	public static BiWeeklyReferenceDates NextReferenceDates(
		BiWeeklyReferenceDates defaultValue,
		IEnumerable<TimeSpan> times,
		DateTime oldReferenceDate,
		IReadOnlyList<DayOfWeek> selectedDaysOfWeek,
		DateTime since)
	{
		// No selected days leaves the reference as it was.
		if (selectedDaysOfWeek.Count == 0)
			return defaultValue;

		// go to the past to a relevant middle week
		while (oldReferenceDate.Date > since)
		{
			// Steps back in whole two-week periods so week parity is kept; the reference ends up
			// on or before since.
			oldReferenceDate -= TimeSpan.FromDays(14);
		}

		// go to the future to the soonest day in future
		// or the soonest day in current since's week if there is a time selected after since's time of day to run it again
		// then move forward if it's new week
		var startInterval = ((int)selectedDaysOfWeek
			                     .Where(d => d > since.DayOfWeek ||
			                                 d == since.DayOfWeek &&
			                                 times.Any(t => t > since.TimeOfDay))
			                     .OrderBy(d => d)
			                     .FirstOrDefault(selectedDaysOfWeek.Min())
		                     - (int)since.DayOfWeek + 7) % 7;

		// fix edge case where 'today' is the single selected day and there is no time left for that day
		if (selectedDaysOfWeek.Count == 1 && selectedDaysOfWeek[0] == since.DayOfWeek
		                                  && times.All(t => t <= since.TimeOfDay))
		{
			// Otherwise the formula gives 0 and would point at today, which has no time left.
			startInterval += 7;
		}

		var sinceNormalized = since.AddDays(startInterval);

		// result new reference date
		var upcomingBiWeek = Triggers.BiWeekly.MatchWeekOddity(sinceNormalized, oldReferenceDate)
			                     ? ReferenceDateType.Upcoming
			                     : ReferenceDateType.Next;

		return new BiWeeklyReferenceDates(sinceNormalized, upcomingBiWeek);
	}
}
