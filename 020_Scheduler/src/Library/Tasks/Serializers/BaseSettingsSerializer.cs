/*
 * Lets a typed settings serializer also serve callers of the untyped ISettingsSerializer. The
 * explicit interface methods cast the settings and forward to the abstract typed methods that
 * subclasses implement.
 */
namespace Scheduler.Library.Tasks.Serializers;

public abstract class BaseSettingsSerializer<TTaskSettings> : ISettingsSerializer<TTaskSettings>, ISettingsSerializer
    where TTaskSettings : class, ITaskSettings
{
    public abstract Proto.TaskSettings SerializeSettingsToProto(TTaskSettings settings);

    public abstract TTaskSettings? DeserializeSettingsFromProto(Proto.TaskSettings settings);

    Proto.TaskSettings ISettingsSerializer.SerializeSettings(ITaskSettings settings)
    {
        // Passing settings of another type throws InvalidCastException here.
        return SerializeSettingsToProto((TTaskSettings)settings);
    }

    ITaskSettings ISettingsSerializer.DeserializeSettings(Proto.TaskSettings settings)
    {
        // The ! only silences the nullable warning, so a null from the subclass reaches the caller
        // as null.
        return DeserializeSettingsFromProto(settings)!;
    }
}
