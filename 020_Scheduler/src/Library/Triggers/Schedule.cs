/*
 * Holds a set of triggers with an enabled flag and an optional end date, answers upcoming run
 * times, clones its triggers deeply and compares by value.
 */
using Scheduler.Library.Triggers.Extensions;

namespace Scheduler.Library.Triggers;

public class Schedule : ITaskSchedule
{
    public DateTime? EndDate { get; init; }

    public List<ITaskTrigger> Triggers { get; init; } = new();

    public bool Enabled { get; set; }

    public IEnumerable<DateTime> GetNextTimes(DateTime since, DateTime until, int limit = 100)
    {
        // The effective bound is the earlier of until and EndDate; results are concatenated per
        // trigger, unsorted, and limit is applied to each trigger separately, so the total can
        // exceed it.
        var upperLimit = EndDate.HasValue ? until < EndDate.Value ? until : EndDate.Value : until;
        return Triggers.SelectMany(trigger => trigger.GetNextTimes(since, upperLimit, limit));
    }

    public DateTime? ClosestTime(DateTime since)
    {
        // Unlike GetNextTimes, this does not apply EndDate.
        return Triggers.Select(t => t.GetNextTime(since)).Closest();
    }

    public ITaskSchedule Clone()
    {
        return new Schedule
        {
            Enabled = Enabled,
            EndDate = EndDate,
            Triggers = Triggers.Select(t => t.Clone()).ToList()
        };
    }

    public bool IsSameAs(ITaskSchedule taskSchedule)
    {
        if (taskSchedule is not Schedule otherSchedule)
            return false;

        if (Enabled != otherSchedule.Enabled || EndDate != otherSchedule.EndDate)
            return false;

        TriggerComparer triggerComparer = new();
        // Trigger order matters for equality.
        return Triggers.SequenceEqual(otherSchedule.Triggers, triggerComparer);
    }

    public static Schedule Default => new();
}
