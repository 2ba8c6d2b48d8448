/*
 * Holds a task's settings as a public body typed by an interface, plus an optional private byte
 * body with a version number.
 */
using System.Text.Json.Serialization;

namespace Scheduler.Library.Tasks;

public record JsonTaskSettings
{
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Schema { get; set; }

    [JsonPropertyName("body")]
    public ITaskPublicSettings PublicBody { get; init; }

    [JsonPropertyName("privateVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ProtoVersion { get; init; }

    [JsonPropertyName("privateBody")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[] PrivateBody { get; init; }

    /// <summary>
    /// ProtoVersion starts at 1, so it stays 1 when the JSON omits it and is still written out
    /// unless set to null.
    /// </summary>
    public JsonTaskSettings()
    {
        this.ProtoVersion = 1;
    }
}
