/*
 * Holds task settings proto that could not be turned into a typed settings class, together with
 * the failure message. It reads the proto body version and, when possible, a version from the
 * public JSON body. Equality, hashing and cloning all use only the wrapped proto.
 */
using System;
using System.Text.Json;
using Scheduler.Library.Extensions;
using Scheduler.Proto;
using Version = Scheduler.Proto.Version;

namespace Scheduler.Library.Tasks.Serializers;

/// <summary>
/// Task settings that we cannot serialize, but keep them as is, to preserve them on save.
/// </summary>
public class NotSupportedTaskSettings : ITaskSettings, IEquatable<NotSupportedTaskSettings>
{
	public string FailureReason { get; init; }
	public int ProtoSettingsVersion { get; }
	public int CloudSettingsVersion { get; }
	public TaskSettings TaskSettings { get; }
	
	public NotSupportedTaskSettings(TaskSettings taskSettings)
	{
		TaskSettings = taskSettings;
		// Expects BodyVersion to be present on the proto.
		ProtoSettingsVersion = taskSettings.BodyVersion!.Value;
		
		// With no public body, CloudSettingsVersion stays 0.
		if (taskSettings.PublicBody == null)
		{
			return;
		}
		
		// Invalid JSON is swallowed, which also leaves CloudSettingsVersion at 0.
		try
		{
			using var json = JsonDocument.Parse(TaskSettings.PublicBody);
			CloudSettingsVersion = json.TryReadVersion() ?? 0;
		}
		catch
		{
			// Ignore this
		}
	}

	/// <summary>
	/// The clone wraps the same TaskSettings instance and does not copy FailureReason.
	/// </summary>
	public ITaskSettings Clone() => new NotSupportedTaskSettings(TaskSettings);

	public bool IsSameAs(ITaskSettings taskSettings) => Equals(taskSettings);

	public bool Equals(NotSupportedTaskSettings? other)
	{
		if (other is null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}
		
		// FailureReason and both version numbers are ignored when comparing.
		return TaskSettings.Equals(other.TaskSettings);
	}

	public override bool Equals(object? obj)
	{
		if (obj is null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		// Requires an exact type match, so a derived type never equals this one.
		if (obj.GetType() != GetType())
		{
			return false;
		}
		
		return Equals((NotSupportedTaskSettings)obj);
	}

	public override int GetHashCode() => TaskSettings.GetHashCode();
}
