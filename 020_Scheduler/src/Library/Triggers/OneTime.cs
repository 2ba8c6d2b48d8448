/*
 * Trigger that fires only at an explicit list of instants; its next time is the earliest listed
 * instant at or after the query, or Constants.Never once all have passed.
 */
using System;
using System.Linq;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public class OneTime : BaseTaskTrigger
{
    public override TriggerType Type => TriggerType.OneTime;

    public OneTime(OneTimeData triggerData)
    {
        TriggerData = triggerData;
    }

    public OneTime(IEnumerable<DateTime> runAt)
    {
        TriggerData = new OneTimeData(runAt.ToList());
    }

    public OneTimeData TriggerData { get; }

    public override DateTime GetNextTime(DateTime since)
    {
        var possibleNextTimes = TriggerData.RunAt.Where(t => t >= since).ToList();
        return !possibleNextTimes.Any() ? Constants.Never : possibleNextTimes.Min();
    }

    public override string SpecificDataToJson()
    {
        return System.Text.Json.JsonSerializer.Serialize(TriggerData, Constants.SerializerOptions);
    }

    public override ITaskTrigger Clone()
    {
        // The clone gets its own copy of the list, so editing one trigger's RunAt leaves the other
        // unchanged.
        return new OneTime(new List<DateTime>(TriggerData.RunAt));
    }

    public override bool IsSameAs(ITaskTrigger other)
    {
        if (other is not OneTime otherOneTimeTask)
            return false;
        // Order matters here: the same instants in a different order count as different.
        return TriggerData.RunAt.SequenceEqual(otherOneTimeTask.TriggerData.RunAt);
    }
}
