namespace Scheduler.Library.Tasks.Serializers;

/// <summary>
/// Attribute on ClassData (settings) to specify what serializer should be used for it
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class TaskDataSerializerAttribute : Attribute
{
	/// <summary>
	/// Must implement ISettingsSerializer and have a parameterless constructor, or lookup throws.
	/// </summary>
	public Type TaskSerializerType { get; }

	public TaskDataSerializerAttribute(Type taskSerializerType)
	{
		TaskSerializerType = taskSerializerType;
	}
}
