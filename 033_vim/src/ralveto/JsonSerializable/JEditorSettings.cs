// Written for the build: the declaration of the JSON source-generator context JEditorSettings
// (Project.Settings.cs reads and writes the editor settings through JEditorSettings.Instance); the generator
// fills it in the build, Instance uses the settings' own converters (EditorSettings.SerializerOptions).
using System.Text.Json.Serialization;

namespace ralveto.JsonSerializable
{
    [JsonSerializable(typeof(EditorSettings), GenerationMode = JsonSourceGenerationMode.Metadata)]
    public partial class JEditorSettings : JsonSerializerContext
    {
        public static JEditorSettings Instance { get; } = new JEditorSettings(global::ralveto.JsonSerializable.EditorSettings.SerializerOptions);
    }
}
