using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vim
{
    public partial class SMarker
    {
        [JsonSerializable(typeof(List<JWorkflow>), GenerationMode = JsonSourceGenerationMode.Metadata)]
        private partial class ListJWorkflowContext : JsonSerializerContext { }
    }
}
