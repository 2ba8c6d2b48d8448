/*
 * Holds a value together with a timestamp, like ObjectWithTimestamp but without the new()
 * constraint. Value therefore starts as default(T), which is null for reference types, and default
 * members are omitted when writing JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks; // the callers (ISchedulerTask, TaskStatistics, TaskSettingsConverter) see it here

public class PropertyWithTimestamp<T>
{
    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public T Value { get; init; }
    
    [JsonPropertyName("timestamp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime Timestamp { get; set; }
}
