/*
 * Converts custom actions between three forms: the view model, the proto that stores them as an
 * ActionsJson string, and the JsonCustomActions model. The "AsProperty" overloads move the
 * timestamp to or from the proto's ModifiedAt. ParseProto turns any failure into a
 * NotSupportedTaskCustomActions that keeps the original proto, and ToProto hands that proto back.
 * Actions that cannot be read therefore pass through unchanged.
 */
using System;
using System.Text.Json;
using Proto = Scheduler.Proto;
using Scheduler.Proto;
using Scheduler.Library.Tasks.Extensions;

namespace Scheduler.Library.Tasks.Helpers;

public static class TaskCustomActionsConverter
{
	public static TaskCustomActions ToProto(this PropertyWithTimestamp<ITaskCustomActions> taskCustomActions)
	{
		// A property with a null value yields default, which is null for the proto type.
		if (taskCustomActions.Value == null)
			return default;

		var proto = taskCustomActions.Value.ToProto();
		proto.ModifiedAt = taskCustomActions.Timestamp;
		return proto;
	}

	public static TaskCustomActions ToProto(this ITaskCustomActions taskCustomActions)
	{
		// Any other implementation throws ArgumentOutOfRangeException.
		return taskCustomActions switch
		{
			NotSupportedTaskCustomActions notSupported => notSupported.CustomActions,
			CustomActionsView customActions => CustomActionsToProto(customActions),
			_ => throw new ArgumentOutOfRangeException("Unsupported task custom actions type: " + taskCustomActions.GetType().FullName),
		};
	}

	public static PropertyWithTimestamp<ITaskCustomActions> ParseProtoAsProperty(this TaskCustomActions proto)
	{
		return new PropertyWithTimestamp<ITaskCustomActions> { Value = proto.ParseProto(), Timestamp = proto.ModifiedAt };
	}

	/// <summary>
	/// Does not throw. Bad JSON and versions that are too new both become a not-supported value
	/// holding the exception message.
	/// </summary>
	public static ITaskCustomActions ParseProto(this TaskCustomActions proto)
	{
		try
		{
			return JsonToCustomActions(proto.ProtoToJson());
		}
		catch (Exception e)
		{
			return new NotSupportedTaskCustomActions(proto) { FailureReason = e.Message };
		}
	}

	public static ObjectWithTimestamp<JsonCustomActions> ProtoToJsonAsProperty(this TaskCustomActions proto)
	{
		return new ObjectWithTimestamp<JsonCustomActions>
		{
			Value = proto.ProtoToJson(),
			Timestamp = proto.ModifiedAt
		};
	}

	public static JsonCustomActions ProtoToJson(this TaskCustomActions proto)
	{
		try
		{
			// Missing JSON, or JSON that deserializes to null, gives the default actions. Any
			// deserialization error is rethrown as TaskUnsupportedException for the CustomActions
			// field.
			if (proto.ActionsJson == null)
				return JsonCustomActions.Default;

			return JsonSerializer.Deserialize<JsonCustomActions>(proto.ActionsJson, Constants.SerializerOptions) ?? JsonCustomActions.Default;
		}
		catch
		{
			throw new TaskUnsupportedException(TaskDefinitionFields.CustomActions, nameof(TaskDefinitionFields.CustomActions));
		}
	}

	public static TaskCustomActions JsonToProto(this ObjectWithTimestamp<JsonCustomActions> json)
	{
		var proto = json.Value.JsonToProto();
		proto.ModifiedAt = json.Timestamp;
		return proto;
	}

	public static TaskCustomActions JsonToProto(this JsonCustomActions json)
	{
		return new TaskCustomActions
		{
			ActionsJson = JsonSerializer.Serialize(json, Constants.SerializerOptions)
		};
	}

	private static TaskCustomActions CustomActionsToProto(CustomActionsView customActions)
	{
		return new TaskCustomActions
		{
			ActionsJson = JsonSerializer.Serialize(new JsonCustomActions(customActions), Constants.SerializerOptions)
		};
	}

	private static CustomActionsView JsonToCustomActions(this JsonCustomActions json)
	{
		// Versions up to and including the latest known one are accepted. A newer version throws,
		// and ParseProto catches it.
		if (json.Version > Constants.LastCustomActionsVersion.Value)
			throw new NotSupportedException($"Unsupported custom actions version {json.Version}");
		return new CustomActionsView
		{
			Enabled = json.Enabled,
			Actions = [.. json.Actions]
		};
	}
}
