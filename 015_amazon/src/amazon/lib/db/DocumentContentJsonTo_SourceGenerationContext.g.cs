#nullable enable
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db
{
    [JsonSerializable(typeof(List<DocumentContentJsonTo>), GenerationMode = JsonSourceGenerationMode.Serialization)]
    internal partial class ListDocumentContentJsonToContext : JsonSerializerContext
    {
    }
}
