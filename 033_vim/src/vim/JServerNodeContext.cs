  using System.Text.Json;
  using System.Text.Json.Serialization;
  using System.Web;


namespace vim;

[JsonSerializable(typeof(ServerNode), GenerationMode = JsonSourceGenerationMode.Metadata)]
public partial class JServerNodeContext : JsonSerializerContext {
}
