/*
 * Converts task settings to and from the proto TaskSettings. The generic variant does so for one
 * settings class, and its deserializer may return null.
 */
using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Serializers;

public interface ISettingsSerializer
{
    TaskSettings       SerializeSettings(ITaskSettings settings);
    ITaskSettings DeserializeSettings(TaskSettings settings);
}

public interface ISettingsSerializer<TTaskSettings>: ISettingsSerializer where TTaskSettings: class, ITaskSettings
{
    TaskSettings       SerializeSettingsToProto(TTaskSettings settings);
    TTaskSettings? DeserializeSettingsFromProto(TaskSettings settings);
}
