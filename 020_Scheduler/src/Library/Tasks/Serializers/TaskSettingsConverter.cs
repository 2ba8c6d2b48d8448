using System.Reflection;
using System.Text.Json;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Proto;
using ralveto.Utility;
using static Scheduler.Library.Constants;
using Version = Scheduler.Proto.Version;

namespace Scheduler.Library.Tasks.Serializers;

public static class TaskSettingsConverter
{
	/// <summary>
	/// Convert Scheduler's task dats to proto property
	/// </summary>
	/// <param name="taskSettings">Scheduler's task's settings (or data)</param>
	/// <returns><see cref="TaskSettings"/></returns>
	/// <exception cref="InvalidOperationException"><see cref="TaskSettings.ModifiedAt"/> is null</exception>
	public static TaskSettings ToProto(this PropertyWithTimestamp<ITaskSettings> taskSettings)
	{
		// Checked before conversion because the not-supported path would otherwise return a body
		// without these checks.
		if (taskSettings.Value == null)
		{
			throw new InvalidOperationException("Task settings should not be null, task type: " + taskSettings.GetType().Name);
		}

		TaskSettings result = taskSettings.Value.ToProto();
		// The timestamp is written onto the result object; for not-supported settings that is the
		// original proto itself.
		result.ModifiedAt = taskSettings.Timestamp;

		if (result.PublicBody.NullOrEmpty())
		{
			throw new InvalidOperationException($"Public settings must not be null, task settings type: {taskSettings.Value.GetType().Name}");
		}
		
		// Either casing of "version" and "type" is accepted, since readers must find both to pick
		// a settings class.
		using var publicBodyJson = JsonDocument.Parse(result.PublicBody!);

		if (!publicBodyJson.HasAnyOfProperties("version", "Version"))
		{
			throw new InvalidOperationException($"Public settings must contain 'version' property, task settings type: {taskSettings.Value.GetType().Name}");
		}

		if (!publicBodyJson.HasAnyOfProperties("type", "Type"))
		{
			throw new InvalidOperationException($"Public settings must contain 'type' property, task settings type: {taskSettings.Value.GetType().Name}");
		}
		
		return result;
	}

	/// <summary>
	/// Serializes Scheduler's task's settings to proto DTOs.
	/// </summary>
	/// <param name="taskSettings"><see cref="ITaskSettings"/></param>
	/// <returns><see cref="TaskSettings"/></returns>
	/// <exception cref="InvalidOperationException"></exception>
	public static TaskSettings ToProto(this ITaskSettings taskSettings)
	{
		// Returned as is so unknown settings round-trip unchanged.
		if (taskSettings is NotSupportedTaskSettings notSupportedTaskSettings)
		{
			// We don't know how to serialize this, return original settings
			return notSupportedTaskSettings.TaskSettings;
		}
		
		return GetCachedSettingsSerializer(taskSettings.GetType()).SerializeSettings(taskSettings);
	}
	
	/// <summary>
	/// Parses proto into Scheduler's task's settings class.
	/// </summary>
	/// <param name="settingsProto"><see cref="TaskSettings"/></param>
	/// <returns><see cref="ITaskSettings"/></returns>
	public static ITaskSettings ParseProto(this TaskSettings settingsProto)
	{
		// Unlike ParseProtoAs, any failure here, including an unknown type or invalid JSON, yields
		// not-supported settings instead of throwing.
		try
		{
			var settingsClassType = GetSettingsClassTypeFromProto(settingsProto);
			return GetCachedSettingsSerializer(settingsClassType).DeserializeSettings(settingsProto);
		}
		catch (Exception e)
		{
			// In case of failure, keep it as not supported settings
			return new NotSupportedTaskSettings(settingsProto)
			{
				FailureReason = e.Message
			};
		}
	}
	
	/// <summary>
	/// Parses proto into Scheduler's task's settings class.
	/// </summary>
	/// <param name="settingsProto"><see cref="TaskSettings"/></param>
	/// <returns><see cref="ITaskSettings"/></returns>
	public static T ParseProtoAs<T>(this TaskSettings settingsProto)
		where T : ITaskSettings
		=> (T)GetCachedSettingsSerializer(typeof(T)).DeserializeSettings(settingsProto);
	
	
	/// <summary>
	/// Parses proto into JSON-DTOs, we need JSON-DTOs for scripting.
	/// </summary>
	/// <param name="settingsProto"><see cref="TaskSettings"/></param>
	/// <returns><see cref="JsonTaskSettings"/></returns>
	public static ObjectWithTimestamp<JsonTaskSettings> ProtoToJsonAsProperty(this TaskSettings settingsProto) => new ObjectWithTimestamp<JsonTaskSettings>
	{
		Value = settingsProto.ProtoToJson(),
		Timestamp = settingsProto.ModifiedAt
	};

	/// <summary>
	/// Parses proto into JSON-DTOs, we need JSON-DTOs for scripting.
	/// </summary>
	/// <param name="settingsProto"><see cref="TaskSettings"/></param>
	/// <returns><see cref="JsonTaskSettings"/></returns>
	public static JsonTaskSettings ProtoToJson(this TaskSettings settingsProto)
	{
		// Throws when PublicBody is null or not valid JSON; there is no fallback on this path.
		using var publicDocument = JsonDocument.Parse(settingsProto.PublicBody!);
		var publicSettings = TaskPublicSettingsJsonConverter.ParsePublicSettings(publicDocument, SerializerOptions)!;
		
		return new JsonTaskSettings
		{
			PublicBody = publicSettings,
			PrivateBody = settingsProto.PrivateBody,
			ProtoVersion = settingsProto.BodyVersion!.Value
		};
	}
	
	/// <summary>
	/// Serializes Scheduler's task's settings into JSON-DTOs, we need JSON-DTOs for scripting.
	/// </summary>
	/// <param name="settings"><see cref="ITaskSettings"/></param>
	/// <returns><see cref="JsonTaskSettings"/></returns>
	public static JsonTaskSettings ToJson(this ITaskSettings settings) => settings switch
	{
		ExportTaskData exportSettings => ExportSettingsSerializer.Instance.SerializeSettingsToJson(exportSettings),
		ClashDetectionTaskData clashDetectionSettings => ClashDetectionSettingsSerializer.Instance.SerializeSettingsToJson(clashDetectionSettings),
		_ => throw new InvalidOperationException($"Unknown settings type: {settings.GetType().FullName}")
	};

	/// <summary>
	/// Parses JSON-DTOs into proto, we need proto for saving changes to file or sending to cloud.
	/// </summary>
	/// <param name="json"><see cref="JsonTaskSettings"/></param>
	/// <returns><see cref="TaskSettings"/></returns>
	public static TaskSettings JsonToProto(this ObjectWithTimestamp<JsonTaskSettings> json)
	{
		var result = json.Value.JsonToProto();
		result.ModifiedAt = json.Timestamp;
		return result;
	}
	
	/// <summary>
	/// Parses JSON-DTOs into proto, we need proto for saving changes to file or sending to cloud.
	/// </summary>
	/// <param name="jsonSettings"><see cref="JsonTaskSettings"/></param>
	/// <returns><see cref="TaskSettings"/></returns>
	public static TaskSettings JsonToProto(this JsonTaskSettings jsonSettings) => new()
	{
		PublicBody = JsonSerializer.Serialize(jsonSettings.PublicBody, SerializerOptions),
		PrivateBody = jsonSettings.PrivateBody,
		BodyVersion = (Version)jsonSettings.ProtoVersion.GetValueOrDefault()
	};

	/// <summary>
	/// Returns the type of ClassData (settings) from TaskSettings using public body type
	/// </summary>
	/// <param name="settings"><see cref="TaskSettings"/></param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	private static Type GetSettingsClassTypeFromProto(TaskSettings settings)
	{
		using var publicDocument = JsonDocument.Parse(settings.PublicBody!);
		var publicBodyJson = JsonSerializer.Deserialize<PublicSettingsPrototype>(publicDocument, SerializerOptions);

		// Import settings map to the export data class, so both share one serializer.
		var classDataType = publicBodyJson?.Type switch
		{
			SettingsType.Export => typeof(ExportTaskData),
			SettingsType.Import => typeof(ExportTaskData),
			SettingsType.ClashDetection => typeof(ClashDetectionTaskData),
			_ => throw new InvalidOperationException($"Unknown settings type: {(publicBodyJson == null ? (SettingsType?)null : publicBodyJson.Type)}")
		};

		return classDataType;
	}
	
	/// <summary>
	/// Not synchronized; concurrent first lookups may both build and store a serializer, and the
	/// last write wins.
	/// </summary>
	private static readonly Dictionary<Type, ISettingsSerializer> CachedSettingsSerializers = new();
	
	/// <summary>
	/// Returns serializer designated for given task settings type.
	/// </summary>
	/// <param name="settingsType">Target settings type.</param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	private static ISettingsSerializer GetCachedSettingsSerializer(Type settingsType)
	{
		if (CachedSettingsSerializers.TryGetValue(settingsType, out var serializer))
		{
			return serializer;
		}
		
		// A missing serializer throws and is not cached, so every later call searches again.
		ISettingsSerializer settingsSerializer = FindSettingsSerializer(settingsType) ?? throw new InvalidOperationException("SettingsSerializer not found for task type: " + settingsType.FullName);
		CachedSettingsSerializers[settingsType] = settingsSerializer;
		
		return settingsSerializer;
	}

	/// <summary>
	/// Tries to find serializer for provided settings type, if settings is not concrete type, first declared serializer will be returned.
	/// </summary>
	/// <param name="settingsType">Target settings type.</param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	private static ISettingsSerializer? FindSettingsSerializer(Type settingsType)
	{
		// Walks up the base types so a subclass without the attribute uses its nearest ancestor's
		// serializer; the first attribute found wins.
		while (true)
		{
			var taskDataSerializerAttribute = settingsType.GetCustomAttribute<TaskDataSerializerAttribute>();

			if (taskDataSerializerAttribute?.TaskSerializerType is { } attributeSerializerType)
			{
				// A new serializer instance is created per lookup; caching above keeps this to
				// once per type.
				return Activator.CreateInstance(attributeSerializerType) as ISettingsSerializer
					?? throw new InvalidOperationException($"SettingsSerializer must implement {nameof(ISettingsSerializer)}, found serializer type: {attributeSerializerType.FullName}");
			}
			
			if (settingsType.BaseType is not null)
			{
				settingsType = settingsType.BaseType;
				continue;
			}

			break;
		}

		return null;
	}
}
