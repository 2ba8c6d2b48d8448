namespace vim {

    /// <summary>
    /// Source-generated JsonSerializerContext for efficient and fast JSON serialization without using reflection. 
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ServersInfo))]
    public partial class JServersInfoContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
