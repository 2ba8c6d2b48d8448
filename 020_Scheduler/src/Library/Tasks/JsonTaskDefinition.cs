/*
 * Converts a scheduler task between its proto `TaskDefinition` form and a JSON-serializable
 * record, in both directions. The constructor copies only the field groups chosen by a
 * `TaskDefinitionFields` flag set, so properties outside those groups stay null. `ToProto` goes
 * the other way. It fills a new `TaskDefinition` from each non-null property and reports, through
 * `modifiedFields`, exactly which groups the JSON carried. `JsonTaskFlag` carries one additional
 * property as a key, a string value and a timestamp.
 */
using System.Text.Json.Serialization;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Tasks.Serializers;
using amazon.lib;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using static ralveto.Utils;
using StrHelper = ralveto.Utility.StrHelper;

namespace Scheduler.Library.Tasks;

public record JsonTaskDefinition
{
    /// <summary>
    /// Backing field for `Uuid`; it stays an empty string when the JSON has no uuid key, since the
    /// parameterless constructor sets nothing.
    /// </summary>
    private readonly string uuid = string.Empty;

    /// =======================================================================
    /// JSON SERIALIZABLE PROPERTIES
    /// =======================================================================
    
    /// <summary>
    /// JSON schema reference
    /// </summary>
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Schema { get; init; }
    
    /* HEADER */
    [JsonPropertyName("uuid")]
    public string Uuid
    {
        get => uuid;
        init => uuid = value;
    }
    
    [JsonPropertyName("displayName")]
    public StringWithTimestamp? DisplayName { get; init; }
    
    [JsonPropertyName("alias")]
    public StringWithTimestamp? Alias { get; init; }

    [JsonPropertyName("type")]
    public TaskType? Type { get; init; }
    
    /// <summary>
    /// Unlike the other properties this one has a public setter; it is left out of the output when
    /// null.
    /// </summary>
    [JsonPropertyName("taskClassTypeName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaskClassTypeName { get; set; }

    [JsonPropertyName("projectUuid")]
    public string? ProjectUuid { get; init; }
    
    /// <summary>
    /// Left out of the output when null; the constructor sets it only when the project has no uuid.
    /// </summary>
    [JsonPropertyName("projectPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? ProjectPath { get; init; }

    [JsonPropertyName("creatorEmail")]
    public string? CreatorEmail { get; init; }
    
    [JsonPropertyName("schedule")]
    public ObjectWithTimestamp<JsonTaskSchedule>? Schedule { get; init; }
    
    [JsonPropertyName("scheduleSkip")]
    public ObjectWithTimestamp<JsonSkipConditions>? ScheduleSkip { get; init; }
    
    [JsonPropertyName("additionalProperties")]
    public List<JsonTaskFlag>? AdditionalProperties { get; init; }
    
    [JsonPropertyName("settings")]
    public ObjectWithTimestamp<JsonTaskSettings>? Settings { get; init; }
    
    [JsonPropertyName("notifications")]
    public ObjectWithTimestamp<JsonUserNotifications>? Notifications { get; init; }
    
    [JsonPropertyName("advanced")]
    public ObjectWithTimestamp<JsonCustomActions>? CustomActions { get; init; }
    
    [JsonPropertyName("statistics")]
    public ObjectWithTimestamp<JsonTaskStatistics>? Statistics { get; init; }
    
    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; init; }
    
    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// `Uuid` is copied whatever the flags. Each other group is copied only when its flag is set.
    /// For example, `Header | Name` fills `Type`, `CreatorEmail`, `CreatedAt`, `TaskClassTypeName`
    /// and `DisplayName`, and every other property stays null.
    /// </summary>
    public JsonTaskDefinition(TaskDefinition task, TaskDefinitionFields fields = TaskDefinitionFields.All)
    {
        Uuid = task.Uuid;

        if (fields.HasFlag(TaskDefinitionFields.Header))
        {
            Type = task.Header.Type;
            CreatorEmail = task.Header.OwnerEmail;
            CreatedAt = task.Header.CreatedAt;
            TaskClassTypeName = task.Header.TaskClassTypeName;
        }

        if (fields.HasFlag(TaskDefinitionFields.Project))
        {
            // A project uuid is preferred; the local path is taken only when the uuid is null or
            // empty, so at most one of `ProjectUuid` and `ProjectPath` is set here.
            if (!string.IsNullOrEmpty(task.Project.Uuid))
            {
                ProjectUuid = task.Project.Uuid;
            }
            else
            {
                ProjectPath = task.Project.LocalPath;
            }
        }

        if (fields.HasFlag(TaskDefinitionFields.Name))
        {
            DisplayName = task.DisplayName;
        }

        if (fields.HasFlag(TaskDefinitionFields.Alias))
        {
            Alias = task.Alias;
        }

        if (fields.HasFlag(TaskDefinitionFields.Schedule))
        {
            Schedule = task.Schedule.ProtoToJsonAsProperty();
        }

        if (fields.HasFlag(TaskDefinitionFields.SkipCondition))
        {
            ScheduleSkip = task.SkipCondition.ProtoToJsonAsProperty();
        }

        if (fields.HasFlag(TaskDefinitionFields.AdditionalProperties))
        {
            // Any exception thrown while converting the entries is replaced by a
            // `TaskUnsupportedException` naming this field group; the original exception is not
            // passed on.
            try
            {
                // Each value is stored as its `ToString` text, and each entry's timestamp comes
                // from its `ModifiedAt`.
                AdditionalProperties = task.AdditionalProperties
                    .Select(kvp => new JsonTaskFlag
                    {
                        Key = kvp.Key, Value = kvp.Value.Value.ToString(), Timestamp = kvp.Value.ModifiedAt
                    })
                    .ToList();
            }
            catch
            {
                throw new TaskUnsupportedException(TaskDefinitionFields.AdditionalProperties,
                    nameof(AdditionalProperties));
            }
        }

        if (fields.HasFlag(TaskDefinitionFields.Settings))
        {
            Settings = task.Settings.ProtoToJsonAsProperty();
        }

        if (fields.HasFlag(TaskDefinitionFields.UsersNotify))
        {
            Notifications = task.UsersNotify.ProtoToJsonAsProperty();
        }

        if (fields.HasFlag(TaskDefinitionFields.CustomActions))
        {
            CustomActions = task.CustomActions.ProtoToJsonAsProperty();
        }

        if (fields.HasFlag(TaskDefinitionFields.Statistics))
        {
            Statistics = task.Statistics.ProtoToJsonAsProperty();
        }
    }
    /// <summary>
    /// Used by the deserializer; every property keeps its default until the JSON supplies it.
    /// </summary>
    [JsonConstructor]
    public JsonTaskDefinition() { } // Should use if we need to deserialize only partial info about task.

    /// <summary>
    /// Convert <see cref="JsonTaskDefinition"/> to <see cref="TaskDefinition"/>.
    /// </summary>
    public TaskDefinition ToProto(out TaskDefinitionFields modifiedFields)
    {
        // `Uuid` is copied even when empty. `modifiedFields` starts at `None` and gains one flag
        // for each group filled below. If only `DisplayName` is present, the result is `Name`
        // alone and the rest of the task keeps its defaults.
        var task = new TaskDefinition
        {
            Uuid = Uuid
        };

        modifiedFields = TaskDefinitionFields.None;
        // define if we should process task, because there's information, that not all executor types can read
        // project information from local cloud cache e.g. Evvirel.Desktop 
        var isProjectLocalPathAllowedForScheduledTask = false;
        {
            // HEADER
            if (Type.HasValue)
            {
                // Becomes true only when a type is given and that type does not require cloud
                // projects; without a type it stays false, so a local path project is then refused
                // below.
                isProjectLocalPathAllowedForScheduledTask = !Type.Value.RequiresCloudProjects();

                task.Header.Type = Type.Value;
                task.Header.TaskClassTypeName = TaskClassTypeName;
                // The owner device always comes from the running configuration, not from the JSON.
                task.Header.OwnerDeviceUuid = GlobalConfig.DeviceId;

                modifiedFields |= TaskDefinitionFields.Header;
            }

            // Owner email and creation time are applied only as a pair; if either is missing,
            // neither is copied. Both this block and the type block set the same `Header` flag.
            if (CreatorEmail != null && CreatedAt != null)
            {
                task.Header.OwnerEmail = CreatorEmail;
                task.Header.CreatedAt = CreatedAt.Value;

                modifiedFields |= TaskDefinitionFields.Header;
            }

            // PROJECT
            if (StrHelper.HasValue(ProjectUuid))
            {
                task.Project.Schema = vim.ProjectReferenceSchema.UUID;
                task.Project.Value = ProjectUuid;
                // When `CreatedAt` is absent, the modification time falls back to the current UTC
                // time.
                task.Project.ModifiedAt = CreatedAt ?? DateTime.UtcNow;

                modifiedFields |= TaskDefinitionFields.Project;
            }
            else if (StrHelper.HasValue(ProjectPath))
            {
                // The path is resolved through `RevisionControl`. If no item is found, a
                // local-path reference is built from the raw path instead.
                var projectReference = RevisionControl.GetProjectItemBySchemaReference(vim.ProjectReferenceSchema.LOCAL_PATH, ProjectPath)?.ToProjectReferenceV2() ?? new vim.ProjectReferenceV2 { Schema = vim.ProjectReferenceSchema.LOCAL_PATH, Value = ProjectPath };
                // `&&` binds tighter than `||`, so the reference is accepted if it is cloud, or if
                // it is a local path and the task type allows one. For example, an unresolved path
                // on a type that requires cloud projects is rejected: it is logged and the
                // `Project` flag stays unset.
                if (projectReference.IsCloud || projectReference.Schema == vim.ProjectReferenceSchema.LOCAL_PATH && isProjectLocalPathAllowedForScheduledTask)
                {
                    task.Project = projectReference;
                    task.Project.ModifiedAt = CreatedAt ?? DateTime.UtcNow;

                    modifiedFields |= TaskDefinitionFields.Project;
                }
                else
                {
                    // `task.Header.Type` is whatever the header block set, or its default when the
                    // JSON had no type.
                    Log.Write($"Project {ProjectPath} is not allowed to be assigned to task of type {task.Header.Type}");
                }
            }

            // NAME
            if (DisplayName != null)
            {
                task.DisplayName = DisplayName.Value;
                modifiedFields |= TaskDefinitionFields.Name;
            }
            
            // ALIAS
            if (Alias != null)
            {
                task.Alias = Alias.Value;
                modifiedFields |= TaskDefinitionFields.Alias;
            }

            // SCHEDULE
            if (Schedule != null)
            {
                task.Schedule = Schedule.JsonToProto();
                modifiedFields |= TaskDefinitionFields.Schedule;
            }

            // SCHEDULE SKIP
            if (ScheduleSkip != null)
            {
                task.SkipCondition = ScheduleSkip.JsonToProto();
                modifiedFields |= TaskDefinitionFields.SkipCondition;
            }

            // ADDITIONAL PROPERTIES
            if (AdditionalProperties != null)
            {
                // Replaces the whole dictionary. A key repeated in the JSON list makes
                // `Dictionary.Add` throw an `ArgumentException`.
                task.AdditionalProperties = new Dictionary<string, TaskProperty>();
                foreach (var flag in AdditionalProperties)
                {
                    task.AdditionalProperties.Add(flag.Key,
                        new TaskProperty
                        {
                            Value = flag.Value,
                            ModifiedAt = flag.Timestamp
                        });
                }

                modifiedFields |= TaskDefinitionFields.AdditionalProperties;
            }

            // SETTINGS
            if (Settings != null)
            {
                task.Settings = Settings.JsonToProto();
                modifiedFields |= TaskDefinitionFields.Settings;
            }

            // USERS NOTIFY
            if (Notifications != null)
            {
                task.UsersNotify = Notifications.JsonToProto();
                modifiedFields |= TaskDefinitionFields.UsersNotify;
            }

            // CUSTOM ACTIONS
            if (CustomActions != null)
            {
                task.CustomActions = CustomActions.JsonToProto();
                modifiedFields |= TaskDefinitionFields.CustomActions;
            }

            // STATISTICS
            if (Statistics != null)
            {
                // Only the average duration and the timestamp are copied, into the existing
                // statistics object, rather than converting the whole group as the other sections
                // do.
                task.Statistics.AverageDurationInSec = Statistics.Value.AverageDurationInSec;
                task.Statistics.ModifiedAt = Statistics.Timestamp;
                modifiedFields |= TaskDefinitionFields.Statistics;
            }


            // `modifiedFields` now lists every group that was filled; a path project that was
            // refused leaves `Project` out.
            return task;
        }
    }
}

/// <summary>
/// One entry of a task's additional properties, with the value always held as text.
/// </summary>
public record JsonTaskFlag
{
    /// =======================================================================
    /// JSON SERIALIZABLE PROPERTIES
    /// =======================================================================

    [JsonPropertyName("key")]
    public string Key { get; init; }

    [JsonPropertyName("value")]
    public string Value { get; init; }
    
    /// <summary>
    /// Left out of the output when it equals the default `DateTime` value, that is, when no
    /// timestamp was set.
    /// </summary>
    [JsonPropertyName("timestamp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime Timestamp { get; init; }
}
