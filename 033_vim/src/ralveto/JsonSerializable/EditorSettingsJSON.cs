/*
 * Maps the editor's JSON settings document onto typed objects with System.Text.Json:
 * EditorSettings holds a "settings" section and an "lm_settings" section, and ProjectSettings
 * nests level, grid, zone and 2D sorting models. Those four model types are not written as JSON
 * objects. Each is turned into bytes by its own SerializeToBytes, stored as a base64 string, and
 * rebuilt through Deserialize on read. This happens only when the shared SerializerOptions are
 * passed to the serializer, because the converters are registered there and not on the properties.
 * Every class keeps unrecognised keys in ExtensionData, so a load-and-save cycle carries them
 * through.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using vim;

namespace ralveto.JsonSerializable
{
    public class EditorSettings
    {
        /// <summary>
        /// Pass these options to every Serialize and Deserialize call on EditorSettings. The base64
        /// form of the four model properties is produced only through the converters registered
        /// here, and each converter matches exactly one type.
        /// </summary>
        public static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            Converters =
            {
                new SGridModelsConverter(),
                new SLevelModelConverter(),
                new SSorting2dRulesConverter(),
                new SZonesModelConverter()
            }
        };

        /// <summary>
        /// Starts as an empty instance, so a document without a "settings" key still yields a
        /// non-null ProjectSettings. An explicit JSON null does replace it with null, and a null
        /// value is then left out when writing.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("settings")]
        public ProjectSettings ProjectSettings { get; set; } = new ProjectSettings();

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("lm_settings")]
        public LmSettings LmSettings { get; set; } = new LmSettings();

        /// <summary>
        /// Keys that no property matches are collected here on read and written back on save, so
        /// fields this class does not declare survive the round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public class ProjectSettings
    {
        /// <summary>
        /// Values for the properties-version number. Latest aliases RevitDoublePropsVersion5_13, so
        /// it currently equals 1.
        /// </summary>
        public const int CompatibleRevitDoublePropsVersion = 0;

        public const int RevitDoublePropsVersion5_13 = 1;
        public const int LatestRevitDoublePropsVersion = RevitDoublePropsVersion5_13;

        /// <summary>
        /// Written even at its default of 1, since it has no ignore condition.
        /// LossyCompressionMethod in LmSettings defaults to 0 instead.
        /// </summary>
        [JsonPropertyName("compMethod")] public int CompressionMethod { get; set; } = 1;

        [JsonPropertyName("watermarkEnabled")]
        public bool WatermarkEnabled { get; set; } = false;

        /// <summary>
        /// The unconditional JsonIgnore takes precedence over the property name, so the path is
        /// never written to or read from JSON and exists only in memory.
        /// </summary>
        [JsonPropertyName("watermarkPath")]
        [JsonIgnore]
        public string? WatermarkPath { get; set; }

        /// <summary>
        /// These nullable models are omitted when null. When present, each goes through the
        /// matching base64 converter from SerializerOptions.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("level")]
        public SLevelModel? Level { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("grids")]
        public SGridModels? Grids { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("zones")]
        public SZonesModel? Zones { get; set; }

        /// <summary>
        /// Still read and written under its key, because marking a property Obsolete does not stop
        /// serialization.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] [JsonPropertyName("appliedGridAndLayersSceneId")]
        [System.Obsolete("Was used before Grid and Levels models were introduced.")]
        public SceneId? AppliedGridAndLayersSceneId { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] [JsonPropertyName("sorting2dRules")]
        public SSorting2dRules? Sorting2dRules { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("revitPropertiesVersion")]
        public int? RevitPropertiesVersion { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public class LmSettings
    {
        /// <summary>
        /// Nullable so that an absent value stays distinguishable from 0 and is left out of the
        /// output.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("СloudPointSize")]
        public float? CloudPointSize { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("PointCloudDistance")]
        public float? PointCloudDistance { get; set; }

        // Deprecated
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("potreeMinSpacing")]
        [Obsolete("Use PointCloudDistance instead")]
        public float? PotreeMinSpacing { get; set; }

        /// <summary>
        /// These flags are always written, false included, because none of them carries an ignore
        /// condition.
        /// </summary>
        [JsonPropertyName("lhOpt")]
        public bool LastHopeOptimization { get; set; } = false;

        [JsonPropertyName("lCompMethod")]
        public int LossyCompressionMethod { get; set; }

        [JsonPropertyName("TexOptDesktop")] // options for desktop
        public bool TextureOptimisationDesktop { get; set; } = false;

        [JsonPropertyName("TexOptIpad")] // options for mobile platforms
        public bool TextureOptimisationPlatforms { get; set; } = false;

        [JsonPropertyName("bPurgeTextures")]
        public bool PurgeTextures { get; set; } = false;

        [JsonPropertyName("areShadowsForciblyDisabled")]
        public bool AreShadowsForciblyDisabled { get; set; }

        [JsonPropertyName("areDoubleSidedMaterialsForsiblyEnabled")]
        public bool AreDoubleSidedMaterialsForsiblyEnabled { get; set; } = false;

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    public class SceneId
    {
        [JsonPropertyName("sceneBindUniqueId")]
        public long SceneBindUniqueId { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; set; }
    }

    /// <summary>
    /// Stores the grid models as a base64 string of the bytes SGridModels.SerializeToBytes
    /// produces. The other three converters follow the same pattern with their own types.
    /// </summary>
    public class SGridModelsConverter : JsonConverter<SGridModels>
    {
        public override void Write(Utf8JsonWriter writer, SGridModels value, JsonSerializerOptions options)
        {
            var base64 = Convert.ToBase64String(SGridModels.SerializeToBytes(value));
            writer.WriteStringValue(base64);
        }

        /// <summary>
        /// Expects a JSON string token, and GetString throws for any other token. A null string
        /// becomes empty before decoding, and text that is not valid base64 makes
        /// Convert.FromBase64String throw FormatException.
        /// </summary>
        public override SGridModels Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var str = reader.GetString() ?? "";
            var data = Convert.FromBase64String(str);
            return SGridModels.Deserialize(data);
        }
    }

    public class SLevelModelConverter : JsonConverter<SLevelModel>
    {
        public override void Write(Utf8JsonWriter writer, SLevelModel value, JsonSerializerOptions options)
        {
            var base64 = Convert.ToBase64String(SLevelModel.SerializeToBytes(value));
            writer.WriteStringValue(base64);
        }

        public override SLevelModel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var str = reader.GetString() ?? "";
            var data = Convert.FromBase64String(str);
            return SLevelModel.Deserialize(data);
        }
    }

    public class SSorting2dRulesConverter : JsonConverter<SSorting2dRules>
    {
        public override void Write(Utf8JsonWriter writer, SSorting2dRules value, JsonSerializerOptions options)
        {
            var base64 = Convert.ToBase64String(SSorting2dRules.SerializeToBytes(value));
            writer.WriteStringValue(base64);
        }

        public override SSorting2dRules Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var str = reader.GetString() ?? "";
            var data = Convert.FromBase64String(str);
            return SSorting2dRules.Deserialize(data);
        }
    }

    /// <summary>
    /// Each converter is bound to one exact type, so a new model type needs its own converter added
    /// to SerializerOptions.
    /// </summary>
    public class SZonesModelConverter : JsonConverter<SZonesModel>
    {
        public override void Write(Utf8JsonWriter writer, SZonesModel value, JsonSerializerOptions options)
        {
            var base64 = Convert.ToBase64String(SZonesModel.SerializeToBytes(value));
            writer.WriteStringValue(base64);
        }

        public override SZonesModel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var str = reader.GetString() ?? "";
            var data = Convert.FromBase64String(str);
            return SZonesModel.Deserialize(data);
        }
    }
}
