/*
 * Pairs a value with the time it was last set for JSON. Value starts as a new T, so it is non-null
 * after construction, and default members are left out of written JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks; // the callers (ISchedulerTask, TaskStatistics, TaskSettingsConverter) see it here

public class ObjectWithTimestamp<T> where T : new()
{
    [JsonPropertyName("timestamp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public T Value { get; init; } = new();
}
