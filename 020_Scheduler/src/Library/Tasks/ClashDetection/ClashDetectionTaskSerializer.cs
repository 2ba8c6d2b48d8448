/*
 * Converts clash detection task settings between the in-memory ClashDetectionTaskData and the
 * proto TaskSettings record. Writing always emits the AllSettingsInPublic version, with operation
 * type, reviewed flag, labels and tests as JSON in the public body. Reading switches on
 * BodyVersion: the initial version is read from the private body and falls back to defaults if it
 * cannot be parsed, and any other version must be public JSON with a version property equal to 1.
 * ClashDetectionTaskData also provides copying and value comparison, and ClashDetectionTask
 * exposes it through its Data value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Evvirel.Clashes;
using Scheduler.Library.Extensions;
using Scheduler.Library.Json;
using Scheduler.Library.Tasks.Serializers;
using Sched = Scheduler.Proto;

namespace Scheduler.Library.Tasks.ClashDetection;

public class ClashDetectionSettingsSerializer
    : BaseSettingsSerializer<ClashDetectionTaskData>
{
    /// <summary>
    /// One shared instance; the serializer keeps no state of its own.
    /// </summary>
    public static ClashDetectionSettingsSerializer Instance { get; } = new();

    /// <summary>
    /// Only the public body and its version are filled; PrivateBody is not assigned here and is
    /// copied as-is into the proto below.
    /// </summary>
    public JsonTaskSettings SerializeSettingsToJson(ClashDetectionTaskData settings)
    {
        var body = new ClashDetectionPublicSettings
        {
            OperationType = settings.OperationType,
            ReviewedOnly = settings.ReviewedOnly,
            Labels = settings.Labels,
            Tests = settings.Tests,
        };

        return new JsonTaskSettings
        {
            ProtoVersion = (int)Sched.ClashDetectionSettingsVersion.AllSettingsInPublic,
            PublicBody = body
        };
    }

    public override Sched.TaskSettings SerializeSettingsToProto(ClashDetectionTaskData settings)
    {
        var jsonSettings = SerializeSettingsToJson(settings);

        // ProtoVersion is always set by SerializeSettingsToJson, so the null-forgiving cast holds;
        // the clash detection version number is carried in the generic Version field.
        return new Sched.TaskSettings
        {
            BodyVersion = (Sched.Version)jsonSettings.ProtoVersion!,
            PublicBody = JsonSerializer.Serialize(jsonSettings.PublicBody, Constants.SerializerOptions),
            PrivateBody = jsonSettings.PrivateBody,
        };
    }

    public override ClashDetectionTaskData DeserializeSettingsFromProto(Sched.TaskSettings settings)
    {
        // Reverses the cast made when writing, reading the generic version as a clash detection
        // settings version.
        var version = (Sched.ClashDetectionSettingsVersion)settings.BodyVersion!;
        switch (version)
        {
            case Sched.ClashDetectionSettingsVersion.InitialCdSettings:
                ClashDetectionTaskSettings InitialSettings;
                // A private body that cannot be parsed does not fail the load; it becomes All
                // operations with reviewed-only set and no labels or tests.
                try
                {
                    InitialSettings = ClashDetectionTaskSettings.Deserialize(settings.PrivateBody);
                }
                catch (Exception)
                {
                    amazon.lib.Log.Write("ClashDetectionTaskSettings was stored in wrong format; replace with default");
                    InitialSettings = new ClashDetectionTaskSettings { OperationType = ClashDetectionOperation.All, ReviewedOnly = true };
                }

                return new ClashDetectionTaskData
                {
                    OperationType = InitialSettings.OperationType,
                    ReviewedOnly = InitialSettings.ReviewedOnly,
                    Labels = InitialSettings.Labels,
                    Tests = InitialSettings.Tests,
                };

            case Sched.ClashDetectionSettingsVersion.AllSettingsInPublic:
            // Unrecognised versions are read as public JSON as well.
            default:
                // The document is parsed only to confirm the version property exists and is
                // disposed before the typed deserialization, so a body with no version fails with
                // NotSupportedException rather than deserializing with a default.
                using (var json = JsonDocument.Parse(settings.PublicBody))
                {
                    if (!json.HasAnyOfProperties("version"))
                        throw new NotSupportedException($"Public settings must contain 'version' property, settings type: {settings.GetType().Name}");
                }

                var deserialized = JsonSerializer.Deserialize<ClashDetectionPublicSettings>(settings.PublicBody, Constants.SerializerOptions);

                if (deserialized is null)
                    throw new NotSupportedException("Invalid clash detection task settings");
                // Only version 1 is accepted; for example a body with version 2 parses but is
                // rejected here.
                if (deserialized.Version != 1)
                    throw new NotSupportedException($"Invalid clash detection task settings version: {deserialized.Version}");
                return new ClashDetectionTaskData
                {
                    OperationType = deserialized.OperationType,
                    ReviewedOnly = deserialized.ReviewedOnly,
                    Labels = deserialized.Labels,
                    Tests = deserialized.Tests,
                };
        }
    }
}

[TaskDataSerializer(typeof(ClashDetectionSettingsSerializer))]
public class ClashDetectionTaskData : ITaskSettings
{
    public ClashDetectionOperation OperationType { get; set; }
    public bool ReviewedOnly { get; set; }
    public List<string>? Labels { get; set; }
    public List<ShortClashTestDescription>? Tests { get; set; }


    /// <summary>
    /// Lists are copied into new lists, and each test becomes a new object holding only Guid and
    /// DisplayName; null lists stay null.
    /// </summary>
    public ITaskSettings Clone()
    {
        return new ClashDetectionTaskData()
        {
            OperationType = OperationType,
            ReviewedOnly = ReviewedOnly,
            Labels = this.Labels?.Select(l => l).ToList(),
            Tests = this.Tests?.Select(t => new ShortClashTestDescription() { Guid = t.Guid, DisplayName = t.DisplayName }).ToList(),
        };
    }

    /// <summary>
    /// Lists are compared element by element in order, so the same labels in a different order
    /// count as different settings.
    /// </summary>
    public bool IsSameAs(ITaskSettings taskSettings)
    {
        if (taskSettings is not ClashDetectionTaskData settings)
            return false;

        return settings.ReviewedOnly == ReviewedOnly
            && settings.OperationType == OperationType
            && SequenceNullOrEqual(settings.Labels, this.Labels)
            && SequenceNullOrEqual(settings.Tests, this.Tests);
    }

    /// <summary>
    /// The lists are passed by reference, not copied, so the returned object shares them with this
    /// instance.
    /// </summary>
    public ClashDetectionTaskSettings ToProto() => new()
    {
        OperationType = this.OperationType,
        ReviewedOnly = this.ReviewedOnly,
        Labels = this.Labels,
        Tests = this.Tests,
    };

    /// <summary>
    /// Two nulls are equal and one null is not; for example null compared with an empty list gives
    /// false.
    /// </summary>
    public static bool SequenceNullOrEqual<T>(
        IEnumerable<T>? first, 
        IEnumerable<T>? second)
    {
        if (first is null && second is null)
            return true;
        if (first is null || second is null)
            return false;

        return first.SequenceEqual(second);
    }
}

public class ClashDetectionTaskSerializer 
    : BaseTaskSerializer<ClashDetectionTask, ClashDetectionTaskData>
{
}

[TaskDataSerializer(typeof(ClashDetectionTaskSerializer))]
public class ClashDetectionTask : BaseSchedulerTask
{
    /// <summary>
    /// Null when Data.Value holds some other settings type.
    /// </summary>
    public ClashDetectionTaskData? CdData => Data.Value as ClashDetectionTaskData;

    public override ISchedulerTask Duplicate(int index = 1) // net48 has no covariant returns
        => base.Duplicate<ClashDetectionTask>(index);
    public override ISchedulerTask Clone()
        => base.Clone<ClashDetectionTask>();
}
