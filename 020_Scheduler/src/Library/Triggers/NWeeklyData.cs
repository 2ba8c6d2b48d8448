/*
 * Serializable settings of an every-N-weeks trigger: reference date and time, week interval and
 * weekdays, under fixed JSON names.
 */
using System.Text.Json.Serialization;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public record NWeeklyData(
    [property: JsonPropertyName("referenceDateTime")]
    DateTime ReferenceDateTime,
    [property: JsonPropertyName("recurEveryNWeeks")]
    int RecurEveryNWeeks,
    [property: JsonPropertyName("daysOfTheWeek")]
    DaysOfTheWeek DaysOfTheWeek);
