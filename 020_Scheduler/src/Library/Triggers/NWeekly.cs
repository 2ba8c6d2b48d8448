/*
 * Fires at a fixed time of day on chosen weekdays, but only in every Nth week counted from the
 * week that holds the reference date. GetNextTime walks candidate days from the given instant and
 * skips any day outside an eligible week. It returns the first remaining day whose reference time
 * of day is not earlier than that instant with seconds dropped. The settings record drives both
 * serialization and equality.
 */
using System;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public class NWeekly : BaseTaskTrigger
{
    private readonly DateTime _referenceWeekStartDate;

    public NWeekly(NWeeklyData triggerData)
    {
        TriggerData = triggerData;
    }

    public NWeekly(DateTime referenceDateTime, int recurEveryNWeeks, DaysOfTheWeek daysOfTheWeek)
    {
        TriggerData = new NWeeklyData(referenceDateTime, recurEveryNWeeks, daysOfTheWeek);
        var referenceDateDayDifference = (int)referenceDateTime.DayOfWeek - (int)DayOfWeek.Sunday;
        referenceDateDayDifference += 7;
        referenceDateDayDifference %= 7;
        _referenceWeekStartDate = referenceDateTime.AddDays(-1 * referenceDateDayDifference).Date;
    }

    public NWeeklyData TriggerData { get; }

    public override TriggerType Type => TriggerType.NWeekly;
    public DateTime ReferenceDateTime => TriggerData.ReferenceDateTime;

    public override DateTime GetNextTime(DateTime since)
    {
        var sinceWithoutSeconds = since.TrimSeconds();
        var referenceTimeOnly = TriggerData.ReferenceDateTime.TimeOfDay;
        DateTime result = default;
        var referenceWeekStartDate = TriggerData.ReferenceDateTime.Date.GetStartOfWeek();

        foreach (var nextDay in since.NextDays(TriggerData.DaysOfTheWeek))
        {
            // The week index is whole weeks since the start of the reference week; with N=2, a day
            // 10 days after that start gives floor(10/7)=1 and 1 % 2 = 1, so it is skipped, while
            // a day 15 days after gives 2 and passes.
            if ((int)Math.Floor((nextDay - referenceWeekStartDate).Days / 7.0) % TriggerData.RecurEveryNWeeks != 0)
                continue;

            var nextTime = nextDay + referenceTimeOnly;
            if (nextTime < sinceWithoutSeconds)
                continue;

            result = nextTime;
            break;
        }

        // If no candidate qualifies, this is default(DateTime).
        return result;
    }

    public override string SpecificDataToJson()
    {
        return System.Text.Json.JsonSerializer.Serialize(TriggerData, Constants.SerializerOptions);
    }

    public override ITaskTrigger Clone()
    {
        return new NWeekly(TriggerData);
    }

    public override bool IsSameAs(ITaskTrigger other)
    {
        if (other is not NWeekly otherNWeeklyTrigger)
            return false;
        return TriggerData.Equals(otherNWeeklyTrigger.TriggerData);
    }
}
