/*
 * Mirrors Proto.TaskRunMessage as JSON, with a constructor copying from the proto and ToProto
 * copying back field by field. Level is held as a plain int so the JSON carries a number instead
 * of the enum.
 */
using System;
using System.Text.Json.Serialization;
using Scheduler.Proto;

namespace Scheduler.Library.Tasks;

public record JsonTaskRunMessage
{
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Schema { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("taskRunUuid")]
    public string TaskRunUuid { get; init; } = string.Empty;

    /// <summary>
    /// Left out of the output when it holds the default DateTime, as when it was never set.
    /// </summary>
    [JsonPropertyName("createdAt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime When { get; init; }

    [JsonPropertyName("level")]
    public int Level { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    public JsonTaskRunMessage(in Proto.TaskRunMessage taskRunMessage)
    {
        this.Uuid = taskRunMessage.Uuid;
        this.TaskRunUuid = taskRunMessage.TaskRunUuid;
        this.When = taskRunMessage.When;
        // ToProto casts the number back without a range check, so any int read from JSON passes
        // through to the enum unchanged.
        this.Level = (int)taskRunMessage.Level;
        this.Message = taskRunMessage.Message;
        this.Description = taskRunMessage.Description;
    }

    /// <summary>
    /// Used for deserialization. String fields missing from the JSON keep their empty-string
    /// initializers, not null.
    /// </summary>
    [JsonConstructor]
    public JsonTaskRunMessage()
    {
    }

    public Proto.TaskRunMessage ToProto()
    {
        return new Proto.TaskRunMessage
        {
            Uuid = this.Uuid,
            TaskRunUuid = this.TaskRunUuid,
            When = this.When,
            Level = (ralveto.MessageLevel)this.Level,
            Message = this.Message,
            Description = this.Description
        };
    }
}
