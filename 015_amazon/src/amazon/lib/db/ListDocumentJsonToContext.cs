using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db
{
    [JsonSerializable(typeof(List<DocumentJsonTo>), GenerationMode = JsonSourceGenerationMode.Serialization)]
    internal partial class ListDocumentJsonToContext : JsonSerializerContext
    {
    }
}
