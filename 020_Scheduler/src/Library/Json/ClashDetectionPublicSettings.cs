/*
 * Describes clash detection task settings for System.Text.Json: operation type, reviewed-only
 * flag, optional labels and tests, and a version defaulting to 1. Null schema, labels and tests
 * are left out of the written JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Evvirel.Clashes;
using Scheduler.Library.Tasks;

namespace Scheduler.Library.Json;

public record ClashDetectionPublicSettings : ITaskPublicSettings
{
	[JsonPropertyName("$schema")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string? Schema { get; set; }

	[JsonPropertyName("type")]
	public SettingsType Type
	{
		// Get-only, so the tag is written when serializing but never read back; every instance
		// reports ClashDetection.
		get => SettingsType.ClashDetection;
	}

	[JsonPropertyName("version")]
	public int Version { get; set; } = 1;

	[JsonPropertyName("operationType")]
	public ClashDetectionOperation OperationType { get; set; }

	[JsonPropertyName("reviewedOnly")]
	public bool ReviewedOnly { get; set; }

	[JsonPropertyName("labels")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public List<string>? Labels { get; set; }

	[JsonPropertyName("tests")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public List<ShortClashTestDescription>? Tests { get; set; }
}
