/*
 * Reads and writes task public settings as JSON through the ITaskPublicSettings interface, picking
 * a concrete record for each object. Reading buffers the value into a JsonDocument and passes it
 * to TryParsePublicSettings, which tries a type named in a class-name property first and then
 * falls back to the type discriminator. Writing picks the concrete type by pattern matching. The
 * export and import records fix their discriminator in a read-only property and default their
 * version to 1.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ralveto.DataModels;
using ralveto.Utility;
using static vim.HostApp;
using static Scheduler.Library.Extensions.JsonHelper;
using static ralveto.Utility.TypeHelper;

namespace Scheduler.Library.Tasks
{
    public class TaskPublicSettingsJsonConverter : JsonConverter<ITaskPublicSettings>
    {
        /// <summary>
        /// Returns whatever TryParsePublicSettings gives, so a body with neither a resolvable class
        /// name nor a type property reads as null.
        /// </summary>
        public override ITaskPublicSettings Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var json = JsonDocument.ParseValue(ref reader);
            return TryParsePublicSettings(json, options);
        }

        /// <summary>
        /// Strict variant for callers that need a value: a null parse becomes an
        /// InvalidOperationException, while unknown discriminators still throw
        /// NotImplementedException from the parse itself.
        /// </summary>
        public static ITaskPublicSettings ParsePublicSettings(JsonDocument publicBody, JsonSerializerOptions options)
        {
            var result = TryParsePublicSettings(publicBody, options);
            if (result is not null)
            {
                return result;
            }
            throw new InvalidOperationException("Public settings must not be null.");
        }

        public static ITaskPublicSettings? TryParsePublicSettings(JsonDocument publicBody, JsonSerializerOptions options)
        {
            // if there is a class name - get a type and try deserialize
            // if not, continue with the legacy method
            if (publicBody.TryGetPropertyValue<string>("settingsClassTypeName", out var className) ||
                publicBody.TryGetPropertyValue<string>("SettingsClassTypeName", out className))
            {
                // This path deserializes with Constants.SerializerOptions rather than the caller's
                // options; if the type is not found or the result is not ITaskPublicSettings,
                // parsing falls through to the discriminator below.
                var type = FindCustomType(className);
                if (type != null && JsonSerializer.Deserialize(publicBody, type, Constants.SerializerOptions) is ITaskPublicSettings settings)
                {
                    return settings;
                }
            }

            // Both camelCase and PascalCase discriminator names are accepted; if neither is
            // present, the body is treated as having no settings.
            if (!publicBody.TryGetPropertyValue<SettingsType>("type", out var settingsType)
                && !publicBody.TryGetPropertyValue<SettingsType>("Type", out settingsType))
            {
                return null;
            }

            // Only Export, Import and ClashDetection map to records here; any other value, Test
            // included, throws unless the class-name path above already returned.
            return settingsType switch
            {
                SettingsType.Export => JsonSerializer.Deserialize<ExportPublicSettings>(publicBody, options),
                SettingsType.Import => JsonSerializer.Deserialize<ImportPublicSettings>(publicBody, options),
                SettingsType.ClashDetection => JsonSerializer.Deserialize<Json.ClashDetectionPublicSettings>(publicBody, options),
                _ => throw new NotImplementedException($"Unknown settings type: {settingsType}")
            };
        }

        public override void Write(Utf8JsonWriter writer, ITaskPublicSettings value, JsonSerializerOptions options)
        {
            // Test settings skip the switch and are written using their runtime type's contract.
            if (value.Type is SettingsType.Test)
            {
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
                return;
            }

            // Serializing with the concrete static type keeps this interface converter from being
            // selected again for the same value.
            switch (value)
            {
                case ExportPublicSettings config:
                    JsonSerializer.Serialize(writer, config, options);
                    return;
                case ImportPublicSettings config:
                    JsonSerializer.Serialize(writer, config, options);
                    return;
                case Json.ClashDetectionPublicSettings config:
                    JsonSerializer.Serialize(writer, config, options);
                    return;
                default:
                    throw new NotImplementedException("Cannot serialize unknown settings type");
            }
        }
    }

    public record ExportPublicSettings() : ITaskPublicSettings
    {
        [JsonPropertyName("$schema"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Schema { get; set; }

        /// <summary>
        /// Get-only, so the fixed value is always written and an incoming type value is not applied
        /// on read.
        /// </summary>
        [JsonPropertyName("type")]
        public SettingsType Type => SettingsType.Export;

        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("from")]
        public string? From { get; init; }

        [JsonPropertyName("model")]
        public Model? SourceModel { get; init; }

        [JsonPropertyName("cadId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Id? CadId { get; init; }
    };

    public record ImportPublicSettings : ITaskPublicSettings
    {
        [JsonPropertyName("$schema"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Schema { get; set; }

        [JsonPropertyName("type")]
        public SettingsType Type => SettingsType.Import;

        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        /// <summary>
        /// Starts empty, so a body without a models property yields an empty list rather than null.
        /// </summary>
        [JsonPropertyName("models")]
        public List<Model> Models { get; init; } = new();
    };

    /// <summary>
    /// Unlike the records above, both members are settable, so any discriminator and version can be
    /// held.
    /// </summary>
    public sealed record PublicSettingsPrototype : ITaskPublicSettings
    {
        [JsonPropertyName("type")]
        public SettingsType Type { get; set; }

        [JsonPropertyName("version")]
        public int Version { get; set; }
    }
}
