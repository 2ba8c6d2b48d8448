/*
 * Maps Content rows to JSON transfer objects and back. ContentJsonTo is built from a row plus a
 * separately supplied uuid and location bytes. ContentJson adds revision and id fields, and its
 * get rebuilds a row. The outgoing list context generates serialization code only, while the
 * incoming list context generates metadata.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ralveto.db;

namespace amazon.lib.db;

public class ContentJsonTo
{
    public string uuid { get; set; }
    public int    type { get; set; }
    public string location { get; set; }

    /// <summary>
    /// The uuid and location come from the arguments, not the row. The type enum is stored as its
    /// integer value, and the location bytes are converted to a string.
    /// </summary>
    public ContentJsonTo(Content row, string row_uuid, byte[] row_location)
    {
        uuid     = row_uuid;
        type     = (int)row.content_type;
        location = UtilsJson.LocationToString(row_location);
    }

    public ContentJsonTo()
    {
    }
}

[JsonSerializable(typeof(List<ContentJsonTo>), GenerationMode = JsonSourceGenerationMode.Serialization)]
internal partial class ListContentJsonToContext : JsonSerializerContext
{
}

public class ContentJson : ContentJsonTo
{
    public string revision_uuid { get; set; }

    public int id { get; set; }

    /// <summary>
    /// Reverses the constructor. Only content_type is set on the new row; the uuid and the location
    /// bytes are returned through the out parameters.
    /// </summary>
    public Content get(out string content_uuid, out byte[] loc)
    {
        Content row = new Content { content_type = (ContentType)type};
        content_uuid = this.uuid;
        loc = UtilsJson.LocationToBytes(this.location);

        return row;
    }
}

[JsonSerializable(typeof(List<ContentJson>), GenerationMode = JsonSourceGenerationMode.Metadata)]
internal partial class ListContentJsonContext : JsonSerializerContext
{
}
