/*
 * Computes run times for a trigger that fires on chosen weekdays at chosen times of day, but only
 * in weeks an even number of weeks after the week of a reference date. GetNextTime asks
 * GetNextDate for the next weekday in a matching week, then scans that day's times in ascending
 * order. When no time is late enough, it advances the search point with GetClosestNextDateTime and
 * repeats.
 */
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Triggers;

public record BiWeeklyData(
    [property: JsonPropertyName("referenceDate")] DateTime ReferenceDate,
    [property: JsonPropertyName("times")] List<TimeSpan> Times,
    [property: JsonPropertyName("daysOfTheWeek")] DaysOfTheWeek DaysOfTheWeek
);

public class BiWeekly : BaseTaskTrigger
{
    public BiWeekly(BiWeeklyData biWeekly) => TriggerData = biWeekly;

    public BiWeekly(DateTime referenceDate, IEnumerable<TimeSpan> times, DaysOfTheWeek daysOfTheWeek) :
        this(new BiWeeklyData(referenceDate, times.ToList(), daysOfTheWeek))
    {
    }

    /// <summary>
    /// Drives both the week parity test and the 14-day jump taken when the only selected weekday is
    /// today.
    /// </summary>
    private const int RecurEveryNWeeks = 2;

    public BiWeeklyData TriggerData { get; }

    public override TriggerType Type => TriggerType.BiWeekly;

    public override DateTime GetNextTime(DateTime since)
    {
        if (!TriggerData.Times.Any())
        {
            return Constants.Never;
        }

        var refDate = TriggerData.ReferenceDate.Date;
        var presentCompare = since.TrimSeconds();
        while (true)
        {
            // Get next matching date
            var date = GetNextDate(refDate, TriggerData.DaysOfTheWeek, presentCompare);
            if (date == Constants.Never)
            {
                return Constants.Never;
            }

            // Check if one of our times is acceptable
            foreach (var ts in TriggerData.Times.OrderBy(t => t))
            {
                var datetime = date + ts;
                // The refDate check rejects days of the reference week that fall before the
                // reference date, because parity is counted from that week's start.
                if (datetime >= presentCompare && datetime >= refDate)
                {
                    return datetime;
                }
            }

            // no more available on that date, so move on to the next trigger time
            presentCompare = GetClosestNextDateTime(presentCompare, TriggerData.DaysOfTheWeek).TrimSeconds();
        }
    }

    public static DateTime GetNextDate(DateTime referenceDateTime, DaysOfTheWeek daysOfTheWeek, DateTime since)
    {
        var refWeekNumber = referenceDateTime.Date.GetStartOfWeek();

        foreach (var day in since.NextDays(daysOfTheWeek))
        {
            if (day == Constants.Never) return Constants.Never;
            if (MatchWeekOddity(day, refWeekNumber)) return day;
        }

        // unlikely but ok
        return default;
    }

    public static bool MatchWeekOddity(DateTime day, DateTime referenceStartOfWeek)
    {
        if (day < referenceStartOfWeek) return false;

        // The cast binds to TotalDays, so the division is integer division: 10 days after the week
        // start gives 1 (odd, no match), and 15 days gives 2 (a match).
        var completedWeeks = (int)(day - referenceStartOfWeek.GetStartOfWeek()).TotalDays / 7;
        var result = completedWeeks % RecurEveryNWeeks == 0;
        return result;
    }

    public override string SpecificDataToJson()
    {
        return JsonSerializer.Serialize(TriggerData, Constants.SerializerOptions);
    }

    /// <summary>
    /// Copies Times, so editing the clone's list leaves this trigger's list untouched.
    /// </summary>
    public override ITaskTrigger Clone() => new BiWeekly(
        TriggerData.ReferenceDate,
        new List<TimeSpan>(TriggerData.Times),
        TriggerData.DaysOfTheWeek
    );

    public override bool IsSameAs(ITaskTrigger other)
    {
        if (other is not BiWeekly biWeekly)
        {
            return false;
        }

        // Times are compared in order, so the same times listed in a different order count as
        // different.
        return
            TriggerData.ReferenceDate == biWeekly.TriggerData.ReferenceDate
            && TriggerData.DaysOfTheWeek == biWeekly.TriggerData.DaysOfTheWeek
            && TriggerData.Times.SequenceEqual(biWeekly.TriggerData.Times);
    }

    private DateTime GetClosestNextDateTime(DateTime dateTime, DaysOfTheWeek daysOfTheWeek)
    {
        var supportedDaysOfWeek = daysOfTheWeek.ToDaysOfWeek();
        var current = dateTime.DayOfWeek;
        // Takes the first listed time later than the current time of day, in list order, before
        // falling back to another day.
        if (supportedDaysOfWeek.Contains(current) && TriggerData.Times.Any(t => t > dateTime.TimeOfDay))
        {
            return dateTime.Date + TriggerData.Times.First(t => t > dateTime.TimeOfDay);
        }
        return GetClosestDateTime(dateTime, supportedDaysOfWeek);
    }

    private DateTime GetClosestDateTime(DateTime dateTime, IReadOnlyCollection<DayOfWeek> daysOfWeek)
    {
        // default(DayOfWeek) is Sunday, which is never greater than another day, so default here
        // means no later day. The code then wraps to the collection's first day. For example,
        // Saturday with {Monday, Friday} gives (1 - 6 + 7) % 7 = 2.
        var next = daysOfWeek.FirstOrDefault(d => d > dateTime.DayOfWeek);
        var daysUntil = next != default
            ? (next - dateTime.DayOfWeek + 7) % 7
            : (daysOfWeek.First() - dateTime.DayOfWeek + 7) % 7;

        // Zero only when the single candidate is today's weekday, so the search jumps straight to
        // the same weekday two weeks later at the earliest time.
        if (daysUntil == 0) daysUntil = RecurEveryNWeeks * 7;
        return dateTime.Date.AddDays(daysUntil) + TriggerData.Times.Min();
    }
}
