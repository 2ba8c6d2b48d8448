/*
 * Weekly trigger that fires at set times of day on chosen weekdays, never before a reference date.
 * GetNextTime walks candidate days from NextDays and tries the times in ascending order. Clone,
 * IsSameAs and the JSON and text forms all work from the same WeeklyData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JetBrains.Annotations;
using Scheduler.Library.Json;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public class Weekly : BaseTaskTrigger
{
    public Weekly(
        DateTime            referenceDate,
        IEnumerable<TimeSpan> times,
        DaysOfTheWeek       daysOfTheWeek
    ) {
        TriggerData = new WeeklyData(referenceDate, times.ToList(), daysOfTheWeek);
    }

    public Weekly(WeeklyData triggerData) {
        TriggerData = triggerData;
    }

    public WeeklyData TriggerData { get; }

    public override TriggerType Type => TriggerType.Weekly;

    [Pure]
    public override DateTime GetNextTime(DateTime since) {
        // With no times, no day can produce a start, so Never is returned before any days are
        // enumerated.
        if (!TriggerData.Times.Any()) {
            return Constants.Never;
        }

        var trimmedTime = since.TrimSeconds();

        foreach (var day in since.NextDays(TriggerData.DaysOfTheWeek)) {
            if (day == Constants.Never) {
                return Constants.Never;
            }

            // Sorting makes each day yield its earliest qualifying time: stored times 17:00 and
            // 09:00 are tried as 09:00, then 17:00.
            foreach (var second in TriggerData.Times.OrderBy(t => t)) {
                var earliestStart = day + second;

                if (earliestStart >= trimmedTime && earliestStart >= TriggerData.ReferenceDate) {
                    return earliestStart;
                }
            }
        }

        // Reached only if the day sequence ends with neither Never nor a match; the result is
        // DateTime.MinValue.
        return default;
    }

    [Pure]
    public override string SpecificDataToJson()
        => JsonSerializer.Serialize(TriggerData, Constants.SerializerOptions);

    /// <summary>
    /// The times list is copied, so changes to the clone's list leave this trigger untouched.
    /// </summary>
    [Pure]
    public override ITaskTrigger Clone()
        => new Weekly(
            TriggerData.ReferenceDate,
            new List<TimeSpan>(TriggerData.Times),
            TriggerData.DaysOfTheWeek
        );

    [Pure]
    public override bool IsSameAs(ITaskTrigger? other) {
        if (other is not Weekly otherDaily) {
            return false;
        }

        // Times are compared in stored order, so the same times listed in a different order are
        // not equal, even though GetNextTime sorts them.
        return TriggerData.ReferenceDate == otherDaily.TriggerData.ReferenceDate &&
            TriggerData.DaysOfTheWeek == otherDaily.TriggerData.DaysOfTheWeek &&
            TriggerData.Times.SequenceEqual(otherDaily.TriggerData.Times);
    }

    public override string ToString()
        => $"{TriggerData.DaysOfTheWeek} at " +
            $"{string.Join(", ", TriggerData.Times)} " +
            $"since {TriggerData.ReferenceDate.Date}";
}
