/*
 * Declares RevisionDesc4, a product version plus SceneStats. A source-generated System.Text.Json
 * context supplies its metadata, so it can be serialized without runtime reflection.
 */
using System.Text.Json.Serialization;
using vim;

namespace amazon.lib;

public struct RevisionDesc4
{
    public string productVersion { get; set; }
    public SceneStats sceneStats { get; set; }
}

[JsonSerializable(typeof(RevisionDesc4), 
    GenerationMode = JsonSourceGenerationMode.Default)]
internal partial class JRevisionDesc4Context : JsonSerializerContext
{
}
