using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace vim
{
    [JsonSerializable(typeof(List<ServerNode>), GenerationMode = JsonSourceGenerationMode.Metadata)]
    public partial class JListServerNodeContext : JsonSerializerContext
    {
    }
}
