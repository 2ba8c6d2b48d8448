/*
 * Carries a task run as JSON and converts it to and from Proto.TaskRun. The constructor copies
 * only what the given operation covers: Add copies header and state, ModifyState copies only
 * state, and any other operation copies only Uuid. ToProto works the other way and infers the
 * operation from whether Definition is present. Unset proto times become null here, and null
 * becomes the default time again on the way back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using static amazon.lib.RevisionControl;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;

namespace Scheduler.Library.Tasks;

public record JsonTaskRun
{
    /// <summary>
    /// Left out of the output while it is null.
    /// </summary>
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Schema { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    /// <summary>
    /// Neither conversion path sets this, so it appears only when a caller or the deserializer
    /// supplies it.
    /// </summary>
    [JsonPropertyName("deviceData")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Device DeviceData { get; init; }

    [JsonPropertyName("taskDefinitionData")]
    public JsonTaskDefinition Definition { get; init; }

    [JsonPropertyName("creatorEmail")]
    public string InitiatorEmail { get; init; }

    [JsonPropertyName("trigger")]
    public TaskRunTriggerKind? TriggerKind { get; init; }

    [JsonPropertyName("scheduledStartAt")]
    public DateTime? ScheduledTime { get; init; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("workingEmail")]
    public string WorkerEmail { get; init; }

    [JsonPropertyName("status")]
    public TaskRunStateEnum State { get; init; }

    [JsonPropertyName("startedAt")]
    public DateTime? StartTime { get; init; }

    [JsonPropertyName("endedAt")]
    public DateTime? EndTime { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTime? ModifiedAt { get; init; }

    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; init; }

    [JsonPropertyName("messages")]
    public List<JsonTaskRunMessage> Messages { get; init; }

    /// <summary>
    /// The proto is passed by readonly reference, and only its Uuid, Header and State are read.
    /// </summary>
    public JsonTaskRun(in Proto.TaskRun taskRun, TaskRunOperationType operation)
    {
        this.Uuid = taskRun.Uuid;

        // Header fields are filled only for Add, so a ModifyState object keeps a null Definition,
        // which ToProto relies on to tell the two apart.
        if (operation == TaskRunOperationType.Add)
        {
            this.Definition = TaskUnsupportedConverter.ConvertProtoToJson(taskRun.Header.Definition, 
                TaskDefinitionFields.Schedule, 
                TaskDefinitionFields.SkipCondition, 
                TaskDefinitionFields.AdditionalProperties, 
                TaskDefinitionFields.CustomActions,
                TaskDefinitionFields.UsersNotify,
                TaskDefinitionFields.Statistics);
            this.InitiatorEmail = taskRun.Header.InitiatorEmail;
            this.TriggerKind = taskRun.Header.TriggerKind;
            this.ScheduledTime = taskRun.Header.ScheduledTime;
            // A default (unset) proto time maps to null here, and ToProto maps null back to
            // default, so an unset time survives the round trip.
            this.CreatedAt = taskRun.Header.CreatedAt == default ? null : taskRun.Header.CreatedAt;
        }

        // Add also copies state. For an operation other than Add or ModifyState, State stays at
        // its enum default and the times stay null.
        if (operation is TaskRunOperationType.Add or TaskRunOperationType.ModifyState)
        {
            this.WorkerEmail = taskRun.State.WorkerEmail;
            this.State = taskRun.State.State;
            this.StartTime = taskRun.State.StartTime == default ? null : taskRun.State.StartTime;
            this.EndTime = taskRun.State.EndTime == default ? null : taskRun.State.EndTime;
            this.ModifiedAt = taskRun.State.ModifiedAt == default ? null : taskRun.State.ModifiedAt;
            this.ErrorMessage = taskRun.State.ErrorMessage;
        }
    }

    [JsonConstructor]
    public JsonTaskRun()
    {
    }

    public Proto.TaskRun ToProto(out TaskRunOperationType operation)
    {
        var taskRun = new Proto.TaskRun
        {
            Uuid = this.Uuid
        };

        // A non-null Definition marks an Add, so an object built for another operation comes back
        // as ModifyState.
        if (this.Definition != null) // Add operation detected
        {
            operation = TaskRunOperationType.Add;

            // The operation reported by the nested definition conversion is discarded because this
            // run's operation was already decided above.
            taskRun.Header.Definition = this.Definition.ToProto(out _);
            taskRun.Header.InitiatorEmail = this.InitiatorEmail;
            // A missing trigger becomes the enum default rather than failing.
            taskRun.Header.TriggerKind = this.TriggerKind ?? default;
            taskRun.Header.ScheduledTime = this.ScheduledTime ?? default;
            taskRun.Header.CreatedAt = this.CreatedAt ?? default;
        }
        else
        {
            operation = TaskRunOperationType.ModifyState;
        }

        // State is copied for both outcomes, so a header-only JSON still writes default or null
        // state values.
        taskRun.State.WorkerEmail = this.WorkerEmail;
        taskRun.State.State = this.State;
        taskRun.State.StartTime = this.StartTime ?? default;
        taskRun.State.EndTime = this.EndTime ?? default;
        taskRun.State.ErrorMessage = this.ErrorMessage;
        taskRun.State.ModifiedAt = this.ModifiedAt ?? default;

        return taskRun;
    }
}
