namespace amazon.lib.db;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Source generated contexts for List of DocumentPartContentJsonTo.
/// </summary>
[JsonSerializable(typeof(List<DocumentPartContentJsonTo>), GenerationMode = JsonSourceGenerationMode.Serialization)]
internal partial class ListDocumentPartContentJsonToContext : JsonSerializerContext
{
}
