using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vim {
    public partial class SMarker {
      
        [JsonSerializable(typeof(List<JStatus>), GenerationMode = JsonSourceGenerationMode.Metadata)]
        private partial class ListJStatusContext : JsonSerializerContext {}
        
    }
}
