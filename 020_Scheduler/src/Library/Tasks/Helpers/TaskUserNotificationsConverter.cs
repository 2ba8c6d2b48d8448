/*
 * Converts a task's user-notification settings between UserNotificationsView, the
 * JsonUserNotifications model and the TaskUsersNotify proto, whose payload is a JSON string with a
 * modification time. Reading goes from proto to JSON model to view. Any failure on that path
 * yields NotSupportedTaskUserNotifications holding the original proto, which ToProto later returns
 * as it was. The timestamp overloads wrap the plain ones and move ModifiedAt between the wrapper
 * and the proto.
 */
using Scheduler.Library.Tasks.Export;
using Scheduler.Proto;
using Scheduler.Library.Tasks.Extensions;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks.Helpers;

public static class TaskUserNotificationsConverter
{
    // UsersNotifyToProto

    public static TaskUsersNotify ToProto(this PropertyWithTimestamp<ITaskUserNotifications> taskUserNotifications)
    {
        // A null value gives an empty proto with no timestamp; otherwise the result is copied with
        // the wrapper's timestamp as ModifiedAt.
        return taskUserNotifications.Value == null
            ? new TaskUsersNotify()
            : taskUserNotifications.Value.ToProto() with { ModifiedAt = taskUserNotifications.Timestamp };
    }

    public static TaskUsersNotify ToProto(this ITaskUserNotifications taskUserNotifications)
    {
        // No filter applies here: an unparsed value returns its stored proto object, and any other
        // implementation type throws.
        return taskUserNotifications switch
        {
            NotSupportedTaskUserNotifications notSupportedTaskUserNotifications => notSupportedTaskUserNotifications
                .TaskUserNotifications,
            UserNotificationsView taskUserNotificationsView => UserNotificationToProto(taskUserNotificationsView),
            _ => throw new ArgumentOutOfRangeException("Unsupported task user notifications type: " +
                                                       taskUserNotifications.GetType().FullName)
        };
    }

    // ParseProto

    public static PropertyWithTimestamp<ITaskUserNotifications?> ParseProtoAsProperty(this TaskUsersNotify proto)
    {
        return new PropertyWithTimestamp<ITaskUserNotifications?>()
        {
            Value = ParseProto(proto),
            Timestamp = proto.ModifiedAt
        };
    }
    
    public static ITaskUserNotifications? ParseProto(this TaskUsersNotify proto)
    {
        try
        {
            // Catches TaskUnsupportedException from ProtoToJson and NotSupportedException from the
            // version check alike.
            return proto.ProtoToJson().JsonToUserNotifications();
        }
        catch (Exception ex)
        {
            // Keeps the proto so it can be written back, and records the failure message.
            return new NotSupportedTaskUserNotifications(proto)
            {
                FailureReason = ex.Message
            };
        }
    }

    // ProtoToJson

    public static ObjectWithTimestamp<JsonUserNotifications> ProtoToJsonAsProperty(
        this TaskUsersNotify proto)
    {
        return new ObjectWithTimestamp<JsonUserNotifications>()
        {
            Value = ProtoToJson(proto),
            Timestamp = proto.ModifiedAt
        };
    }
    
    public static JsonUserNotifications ProtoToJson(this TaskUsersNotify proto)
    {
        try
        {
            // Only null counts as absent. An empty string goes to the deserializer, which rejects
            // it, so it ends up as TaskUnsupportedException, while a JSON null gives the default.
            if (proto.UsersNotifyListJson == null)
                return JsonUserNotifications.Default;
            
            return JsonSerializer.Deserialize<JsonUserNotifications>(
                proto.UsersNotifyListJson,
                Constants.SerializerOptions) ?? JsonUserNotifications.Default;
        }
        catch
        {
            // Tagged UsersNotify so TaskUnsupportedConverter can reset this field when allowed;
            // the inner exception is not kept.
            throw new TaskUnsupportedException(TaskDefinitionFields.UsersNotify, "UsersNotify");
        }
    }

    // JsonToProto

    public static TaskUsersNotify JsonToProto(this ObjectWithTimestamp<JsonUserNotifications> json)
    {
        return json.Value.JsonToProto() with { ModifiedAt = json.Timestamp };
    }

    public static TaskUsersNotify JsonToProto(this JsonUserNotifications json)
    {
        return new TaskUsersNotify()
        {
            UsersNotifyListJson = JsonSerializer.Serialize(json, Constants.SerializerOptions)
        };
    }
    
    // Private methods

    private static TaskUsersNotify UserNotificationToProto(UserNotificationsView userNotifications)
    {
        // The JsonUserNotifications constructor decides which view members are serialized.
        return new TaskUsersNotify()
        {
            UsersNotifyListJson = JsonSerializer.Serialize(new JsonUserNotifications(userNotifications), Constants.SerializerOptions)
        };
    }
    
    private static UserNotificationsView JsonToUserNotifications(this JsonUserNotifications json)
    {
        // Refuses payloads from a newer format version; ParseProto turns this into a NotSupported
        // value.
        if (json.Version > Constants.LastUserNotificationsVersion.Value)
            throw new NotSupportedException(
                $"Unsupported user notifications version {json.Version}");
        
        // Emails is copied with ToList; a null Emails would throw here, and ParseProto would catch
        // that as well.
        return new UserNotificationsView()
        {
            Enabled = json.Enabled,
            FailNotificationEnabled = json.FailNotificationEnabled,
            CompleteNotificationEnabled = json.CompleteNotificationEnabled,
            SkipNotificationEnabled = json.SkipNotificationEnabled,
            Emails = json.Emails.ToList()
        };
    }
}
