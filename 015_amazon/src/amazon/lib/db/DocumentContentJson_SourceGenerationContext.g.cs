#nullable enable
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db
{
    [JsonSerializable(typeof(List<DocumentContentJson>), GenerationMode = JsonSourceGenerationMode.Metadata)]
    internal partial class ListDocumentContentJsonContext : JsonSerializerContext
    {
    }
}
