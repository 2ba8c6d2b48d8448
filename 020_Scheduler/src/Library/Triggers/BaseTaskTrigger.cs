/*
 * Gives triggers a shared way to list upcoming run times. Subclasses supply the single-step
 * GetNextTime, and GetNextTimes calls it repeatedly within a window.
 */
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public abstract class BaseTaskTrigger : ITaskTrigger
{
    public abstract TriggerType Type { get; }
    public string SerializedData => SpecificDataToJson();

    public List<DateTime> GetNextTimes(DateTime since, DateTime upTo, int limit = 100)
    {
        var result = new List<DateTime>();
        var search = since;
        for (var i = 0; i < limit; i++)
        {
            var next = GetNextTime(search);
            // upTo is exclusive, and the loop also stops after limit entries, so a trigger that
            // never ends still returns.
            if (next >= upTo)
            {
                break;
            }
            result.Add(next);
            // Resuming one minute after each hit stops GetNextTime from returning the same instant
            // again; for example, a hit at 09:00 resumes the search at 09:01.
            search = next + TimeSpan.FromMinutes(1);
        }
        return result;
    }

    public abstract DateTime GetNextTime(DateTime since);

    public abstract string SpecificDataToJson();

    public abstract ITaskTrigger Clone();
    public abstract bool IsSameAs(ITaskTrigger other);

    protected BaseTaskTrigger()
    {
    }
}
