using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace amazon.lib.db;

/// <summary>
/// JSON serialization context for List&lt;ProjectRevJson&gt;.
/// </summary>
[JsonSerializable(typeof(List<ProjectRevJson>), GenerationMode = JsonSourceGenerationMode.Metadata)]
internal partial class ListProjectRevJsonContext : JsonSerializerContext
{
}
