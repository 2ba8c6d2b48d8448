/*
 * JSON-mapped settings of a weekly trigger: a reference date, a list of times, and the chosen
 * weekdays.
 */
using System.Text.Json.Serialization;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public record WeeklyData(
    [property: JsonPropertyName("referenceDate")]
    DateTime ReferenceDate,
    [property: JsonPropertyName("times")] List<TimeSpan> Times,
    [property: JsonPropertyName("daysOfTheWeek")]
    DaysOfTheWeek DaysOfTheWeek);
