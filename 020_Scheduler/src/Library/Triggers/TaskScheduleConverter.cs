/*
 * Converts task schedules between three forms: the domain Schedule, a JSON model, and a protobuf
 * message that carries that JSON as a string plus version, type and enabled flag. Parsing paths
 * catch failures and return a NotSupportedTaskSchedule holding the original proto and the error
 * message. ToProto hands that proto back unchanged, so unreadable schedules survive a round trip.
 * JSON-to-domain conversion rejects versions above the latest known one and can shift every date
 * into a requested time zone. The proto's Type reflects only the first trigger.
 */
using System;
using System.Linq;
using System.Text.Json;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;
using ralveto.Utility;

namespace Scheduler.Library.Triggers;

public static class TaskScheduleConverter
{
    public static TaskSchedule ToProto(this PropertyWithTimestamp<ITaskSchedule> taskSchedule)
    {
        // A null value yields a proto with only the latest version set; the timestamp is not
        // copied in that case.
        if (taskSchedule.Value == null)
            return new TaskSchedule { Version = Constants.LastScheduleVersion };

        var result = taskSchedule.Value.ToProto();
        result.ModifiedAt = taskSchedule.Timestamp;
        return result;
    }

    public static TaskSchedule ToProto(this ITaskSchedule taskSchedule)
    {
        // Any other ITaskSchedule implementation throws.
        return taskSchedule switch
        {
            NotSupportedTaskSchedule notSupportedTaskSchedule => notSupportedTaskSchedule.TaskSchedule,
            Schedule schedule => ScheduleToProto(schedule),
            _ => throw new ArgumentOutOfRangeException("Unsupported task schedule type: " + taskSchedule.GetType().FullName)
        };
    }

    public static PropertyWithTimestamp<ITaskSchedule> ParseProtoAsProperty(this TaskSchedule scheduleProto)
    {
        return new PropertyWithTimestamp<ITaskSchedule>
        {
            Value = scheduleProto.ParseProto(),
            Timestamp = scheduleProto.ModifiedAt
        };
    }

    public static ITaskSchedule ParseProto(this TaskSchedule scheduleProto)
    {
        ITaskSchedule parsedSchedule;
        try
        {
            // Reading or casting the version can fail; that failure, like an unknown version,
            // lands in the catch below instead of escaping.
            var versionNumber = scheduleProto.Version.Value;
            var version = (TaskScheduleVersion)versionNumber;

            parsedSchedule = version switch
            {
                TaskScheduleVersion.One or TaskScheduleVersion.NWeeklyPatch => 
                    scheduleProto.ProtoToJson().JsonToSchedule(),
                _ => throw new NotSupportedException($"Unsupported task schedule version {versionNumber}")
            };
        }
        catch (Exception ex)
        {
            // Parsing failures do not propagate: the proto is kept intact together with the
            // exception message.
            parsedSchedule = new NotSupportedTaskSchedule(scheduleProto)
            {
                FailureReason = ex.Message
            };
        }

        return parsedSchedule;
    }

    public static ObjectWithTimestamp<JsonTaskSchedule> ProtoToJsonAsProperty(this TaskSchedule scheduleProto)
    {
        return new ObjectWithTimestamp<JsonTaskSchedule>
        {
            Value = scheduleProto.ProtoToJson(),
            Timestamp = scheduleProto.ModifiedAt
        };
    }

    public static JsonTaskSchedule ProtoToJson(this TaskSchedule scheduleProto)
    {
        try
        {
            // A missing JSON string and a JSON literal null both give an empty JsonTaskSchedule.
            return scheduleProto.TriggerDataJson == null
                ? new JsonTaskSchedule()
                : System.Text.Json.JsonSerializer.Deserialize<JsonTaskSchedule>(scheduleProto.TriggerDataJson,
                    Constants.SerializerOptions) ?? new JsonTaskSchedule();
        }
        catch
        {
            // Any deserialization error is replaced by this exception, which drops the original
            // message.
            throw new TaskUnsupportedException(TaskDefinitionFields.Schedule, "Schedule");
        }
    }

    public static TaskSchedule JsonToProto(this ObjectWithTimestamp<JsonTaskSchedule> json)
    {
        var result = json.Value.JsonToProto();
        result.ModifiedAt = json.Timestamp;
        return result;
    }

    public static TaskSchedule JsonToProto(this JsonTaskSchedule scheduleJson)
    {
        var triggers = GetTriggers(scheduleJson).ToArray();
        // With no recognizable triggers, only the version is carried over; Enabled and the JSON
        // payload are dropped.
        if (!triggers.Any())
        {
            return new TaskSchedule
            {
                Version = (Scheduler.Proto.Version)scheduleJson.Version
            };
        }

        // Type comes from the first trigger only, while the whole JSON model, with every trigger,
        // is stored as TriggerDataJson.
        var firstTrigger = triggers.First();
        return new TaskSchedule
        {
            Enabled = scheduleJson.Enabled,
            Type = firstTrigger.Type,
            Version = (Scheduler.Proto.Version)scheduleJson.Version,
            TriggerDataJson = JsonSerializer.Serialize(scheduleJson, Constants.SerializerOptions)
        };
    }

    public static T ParseJsonAs<T>(this JsonTaskSchedule scheduleJson) where T : ITaskSchedule
    {
        var schedule = scheduleJson.ParseJson();
        // Also throws when parsing fell back to NotSupportedTaskSchedule, because that type is not
        // T.
        return schedule is T typedSchedule
            ? typedSchedule
            : throw new NotSupportedException("Unsupported task schedule type: " + schedule.GetType().FullName);
    }

    public static ITaskSchedule ParseJson(this JsonTaskSchedule scheduleJson,
        TimeZoneInfo? requestedTimeZone = null)
    {
        try
        {
            return scheduleJson.JsonToSchedule(requestedTimeZone);
        }
        catch (Exception ex)
        {
            // On failure, the JSON is turned into a proto and wrapped together with the error
            // message.
            return new NotSupportedTaskSchedule(scheduleJson.JsonToProto())
            {
                FailureReason = ex.Message
            };
        }
    }

    private static TaskSchedule ScheduleToProto(Schedule schedule)
    {
        // As in JsonToProto, an empty trigger list keeps only the version, so Enabled and EndDate
        // are not stored.
        if (!schedule.Triggers.Any())
        {
            return new TaskSchedule
            {
                Version = Constants.LastScheduleVersion
            };
        }

        var firstTrigger = schedule.Triggers.First();
        var jsonSchedule = new JsonTaskSchedule(schedule);
        // Domain schedules are always written with the latest version, whatever version they were
        // read from.
        return new TaskSchedule
        {
            Enabled = schedule.Enabled,
            Type = firstTrigger.Type,
            TriggerDataJson = JsonSerializer.Serialize(jsonSchedule, Constants.SerializerOptions),
            Version = Constants.LastScheduleVersion
        };
    }

    private static Schedule JsonToSchedule(this JsonTaskSchedule scheduleJson,
        TimeZoneInfo? requestedTimeZone = null)
    {
        // Versions above the latest known one are refused; older or equal versions are read with
        // the current model.
        if (scheduleJson.Version > Constants.LastScheduleVersion.Value)
        {
            throw new NotSupportedException($"Unsupported task schedule version {scheduleJson.Version}");
        }

        // EndDate here, and each trigger's reference date below, go through WithTimeZone with the
        // requested zone, which may be null.
        var schedule = new Schedule
        {
            Enabled = scheduleJson.Enabled,
            EndDate = scheduleJson.EndDate?.WithTimeZone(requestedTimeZone)
        };
        var triggers = GetTriggers(scheduleJson, requestedTimeZone);
        schedule.Triggers.AddRange(triggers);

        return schedule;
    }

    private static IEnumerable<ITaskTrigger> GetTriggers(JsonTaskSchedule scheduleJson,
        TimeZoneInfo? requestedTimeZone = null)
    {
        // Trigger kinds are exclusive: only the first non-null kind in the order OneTime, Weekly,
        // BiWeekly, NWeekly is used; JSON holding both Weekly and NWeekly data yields just one
        // Weekly trigger.
        if (scheduleJson.Triggers.OneTime != null)
        {
            // All one-time instants form a single OneTime trigger.
            var oneTimeList = scheduleJson.Triggers.OneTime
                .Select(t => t.WithTimeZone(requestedTimeZone))
                .ToList();
            yield return new OneTime(oneTimeList);
        }
        else if (scheduleJson.Triggers.Weekly is { } weeklyData)
        {
            // The record is copied with the adjusted date instead of being mutated.
            weeklyData = weeklyData with
            {
                ReferenceDate = weeklyData.ReferenceDate.WithTimeZone(requestedTimeZone)
            };
            yield return new Weekly(weeklyData);
        }
        else if (scheduleJson.Triggers.BiWeekly is { } biWeeklyData)
        {
            biWeeklyData = biWeeklyData with
            {
                ReferenceDate = biWeeklyData.ReferenceDate.WithTimeZone(requestedTimeZone)
            };
            
            yield return new BiWeekly(biWeeklyData);
        }
        else if (scheduleJson.Triggers.NWeekly is { } nWeeklyDataList)
        {
            // Each NWeekly entry becomes its own trigger, so this kind alone can produce several
            // triggers.
            foreach (var nWeeklyData in nWeeklyDataList.Select(nWeeklyData => nWeeklyData with
                     {
                         ReferenceDateTime = nWeeklyData.ReferenceDateTime.WithTimeZone(requestedTimeZone)
                     }))
            {
                yield return new NWeekly(nWeeklyData);
            }
        }
    }

    private static IEnumerable<ITaskTrigger> GetTriggers(TaskSchedule scheduleProto)
    {
        if (scheduleProto.TriggerDataJson == null)
        {
            yield break;
        }

        var scheduleJson = JsonSerializer.Deserialize<JsonTaskSchedule>(scheduleProto.TriggerDataJson,
            Constants.SerializerOptions);

        if (scheduleJson == null)
        {
            yield break;
        }

        foreach (var trigger in GetTriggers(scheduleJson))
        {
            yield return trigger;
        }
    }
}
