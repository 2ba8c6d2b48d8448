using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db;

[JsonSerializable(typeof(List<DocumentPartContentJson>), GenerationMode = JsonSourceGenerationMode.Metadata)]
internal partial class ListDocumentPartContentJsonContext : JsonSerializerContext
{
}
