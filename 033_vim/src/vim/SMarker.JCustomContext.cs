using System.Text.Json.Serialization;

namespace vim
{
     public partial class SMarker
     {
          [JsonSerializable(typeof(JCustom), GenerationMode = JsonSourceGenerationMode.Metadata)]
          private partial class JCustomContext : JsonSerializerContext
          {
          }
     }
}
