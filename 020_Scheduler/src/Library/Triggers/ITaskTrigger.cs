using Scheduler.Proto;

namespace Scheduler.Library.Triggers
{
    public interface ITaskTrigger
    {
        TriggerType Type { get; }

        string SerializedData { get; }

        /// <summary>
        /// Returns the first fire time after since for this trigger.
        /// </summary>
        DateTime GetNextTime(DateTime since);

        /// <param name="since">Returns next times since this one</param>
        /// <param name="upTo">Returns next times up to this one</param>
        /// <param name="limit">Limits the amount of returned next times</param>
        /// <returns> list of DateTimes from is to this in the utc.</returns>
        List<DateTime> GetNextTimes(DateTime since, DateTime upTo, int limit = 100);

        /// <summary>
        /// Only the data specific to this trigger type, written as JSON.
        /// </summary>
        string SpecificDataToJson();

        ITaskTrigger Clone();

        /// <summary>
        /// Compares trigger content so an unchanged trigger can be told apart from a replaced one.
        /// </summary>
        bool IsSameAs(ITaskTrigger other);
    }
}
