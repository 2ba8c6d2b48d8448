/*
 * Converts a task's skip conditions between the domain view, the JSON model and the proto record,
 * whose payload is one JSON string plus a modification time. Reading goes from proto to
 * JsonSkipConditions to SkipConditionsView. Anything that fails on that path is kept as
 * NotSupportedTaskSkipConditions holding the untouched proto, so writing it back can return it as
 * it was. Writing dispatches on the concrete type and applies a SaveConditionsFilter that decides
 * which conditions are kept. The timestamp overloads wrap the plain ones and carry ModifiedAt
 * across.
 */
using Scheduler.Library.Tasks.Export;
using Scheduler.Proto;
using Scheduler.Library.Tasks.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ralveto.Utility;

namespace Scheduler.Library.Tasks.Helpers;

public static class TaskSkipConditionsConverter
{
    /// <summary>
    /// Chooses which held conditions ToProto writes.
    /// </summary>
    public enum SaveConditionsFilter
    {
        /// <summary>
        /// Writes the default condition set, whatever was held.
        /// </summary>
        EmptyList,
        /// <summary>
        /// Keeps conditions dated after now minus twice Constants.LowEdge; a NotSupported value is
        /// returned unchanged because its contents cannot be filtered.
        /// </summary>
        SaveNewOnly,
        /// <summary>
        /// Writes every held condition.
        /// </summary>
        PreserveAll,
    }

    // ConditionsToProto

    public static TaskScheduleSkipCondition ToProto(this PropertyWithTimestamp<ITaskSkipConditions> taskSkipConditions,
        SaveConditionsFilter filter = SaveConditionsFilter.SaveNewOnly)
    {
        // A null value yields an empty proto with no timestamp; otherwise the converted proto is
        // copied with ModifiedAt taken from the wrapper.
        return taskSkipConditions.Value == null
            ? new TaskScheduleSkipCondition()
            : taskSkipConditions.Value.ToProto(filter) with { ModifiedAt = taskSkipConditions.Timestamp };
    }

    public static TaskScheduleSkipCondition ToProto(this ITaskSkipConditions taskSkipConditions,
        SaveConditionsFilter filter = SaveConditionsFilter.SaveNewOnly)
    {
        // Any other ITaskSkipConditions implementation throws instead of being written.
        return taskSkipConditions switch
        {
            NotSupportedTaskSkipConditions notSupportedSkipConditions =>
                NotSupportedSkipConditionsToProto(notSupportedSkipConditions, filter),
            SkipConditionsView skipConditions =>
                SkipConditionsToProto(skipConditions, filter),
            _ => throw new ArgumentOutOfRangeException("Unsupported task skip conditions type: " +
                                                       taskSkipConditions.GetType().FullName)
        };
    }

    // ParseProto

    public static PropertyWithTimestamp<ITaskSkipConditions?> ParseProtoAsProperty(
        this TaskScheduleSkipCondition proto)
    {
        return new PropertyWithTimestamp<ITaskSkipConditions?>()
        {
            Value = ParseProto(proto),
            Timestamp = proto.ModifiedAt
        };
    }

    public static ITaskSkipConditions? ParseProto(this TaskScheduleSkipCondition proto)
    {
        try
        {
            // Catches TaskUnsupportedException from ProtoToJson and NotSupportedException from the
            // version check alike.
            return proto.ProtoToJson().JsonToSkipConditions();
        }
        catch (Exception ex)
        {
            // The original proto is kept so NotSupportedSkipConditionsToProto can hand it back,
            // and the message records why parsing failed.
            return new NotSupportedTaskSkipConditions(proto)
            {
                FailureReason = ex.Message
            };
        }
    }

    // ProtoToJson

    public static JsonSkipConditions ProtoToJson(this TaskScheduleSkipCondition proto)
    {
        try
        {
            // Blank JSON, as judged by StrHelper.NullOrEmptyJson, and a JSON null both mean the
            // default condition set, not an error.
            if (StrHelper.NullOrEmptyJson(proto.Json))
                return JsonSkipConditions.Default;
            
            return JsonSerializer.Deserialize<JsonSkipConditions>(
                proto.Json,
                Constants.SerializerOptions) ?? JsonSkipConditions.Default;
        }
        catch
        {
            // Every failure becomes TaskUnsupportedException tagged SkipCondition, the tag
            // TaskUnsupportedConverter switches on to reset this field; the original exception is
            // not attached.
            throw new TaskUnsupportedException(TaskDefinitionFields.SkipCondition, "SkipCondition");
        }
    }

    public static ObjectWithTimestamp<JsonSkipConditions> ProtoToJsonAsProperty(
        this TaskScheduleSkipCondition proto)
    {
        return new ObjectWithTimestamp<JsonSkipConditions>()
        {
            Value = ProtoToJson(proto),
            Timestamp = proto.ModifiedAt
        };
    }

    // JsonToProto

    public static TaskScheduleSkipCondition JsonToProto(this ObjectWithTimestamp<JsonSkipConditions> json)
    {
        // The proto is built first, then copied with ModifiedAt set from the wrapper.
        return json.Value.JsonToProto() with { ModifiedAt = json.Timestamp };
    }

    public static TaskScheduleSkipCondition JsonToProto(this JsonSkipConditions json)
    {
        return new TaskScheduleSkipCondition()
        {
            Json = JsonSerializer.Serialize(json, Constants.SerializerOptions)
        };
    }

    // Private method

    private static TaskScheduleSkipCondition NotSupportedSkipConditionsToProto(
        NotSupportedTaskSkipConditions notSupportedSkipConditions,
        SaveConditionsFilter filter)
    {
        // EmptyList replaces the stored proto with serialized default conditions; the other two
        // filters return the stored proto object itself, with its original ModifiedAt until a
        // wrapper overload overwrites it.
        return filter switch
        {
            SaveConditionsFilter.EmptyList => new TaskScheduleSkipCondition()
            {
                Json = JsonSerializer.Serialize(
                    JsonSkipConditions.Default,
                    Constants.SerializerOptions)
            },
            SaveConditionsFilter.SaveNewOnly => notSupportedSkipConditions.TaskSkipCondition,
            SaveConditionsFilter.PreserveAll => notSupportedSkipConditions.TaskSkipCondition,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, null)
        };
    }

    private static TaskScheduleSkipCondition SkipConditionsToProto(
        SkipConditionsView skipConditions,
        SaveConditionsFilter filter)
    {
        // Example for SaveNewOnly: with a LowEdge of 30 minutes the cutoff is one hour before now,
        // so a condition dated 45 minutes ago is kept and one dated 90 minutes ago is dropped. The
        // comparison is strict. PreserveAll passes the view's own list, not a copy.
        var list = filter switch
        {
            SaveConditionsFilter.EmptyList => new List<SkipCondition>(),
            SaveConditionsFilter.SaveNewOnly => skipConditions.Conditions
                .Where(c => c.SkipDateTime > DateTime.Now - TimeSpan.FromTicks(Constants.LowEdge.Ticks * 2)) // net48 TimeSpan has no * operator
                .ToList(),
            SaveConditionsFilter.PreserveAll => skipConditions.Conditions,
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, null)
        };

        // Only Conditions is set on the new JSON model; its other members keep the values the type
        // gives them by default.
        return new TaskScheduleSkipCondition()
        {
            Json = JsonSerializer.Serialize(new JsonSkipConditions()
            {
                Conditions = list
            }, Constants.SerializerOptions)
        };
    }
    
    private static SkipConditionsView JsonToSkipConditions(this JsonSkipConditions json)
    {
        // A payload from a newer format version is refused; ParseProto turns this into a
        // NotSupported value that keeps the proto.
        if (json.Version > Constants.LastSkipConditionsVersion.Value)
            throw new NotSupportedException(
                $"Unsupported skip conditions version {json.Version}");
        
        // ToList gives the view its own list instead of sharing the JSON model's collection.
        return new SkipConditionsView()
        {

            Conditions = json.Conditions.ToList()
        };
    }
}
