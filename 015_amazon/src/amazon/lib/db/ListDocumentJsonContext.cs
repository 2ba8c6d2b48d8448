using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db
{
    [JsonSerializable(typeof(List<DocumentJson>), GenerationMode = JsonSourceGenerationMode.Metadata)]
    internal partial class ListDocumentJsonContext : JsonSerializerContext
    {
    }
}
