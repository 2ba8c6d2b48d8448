/*
 * Builds the outbound JSON shape of a DocumentPart, copying its ids, casting its type enum to int
 * and taking the parent document uuid from the caller. Its context generates serialization-only
 * code for lists of these.
 */
using System.Buffers;
using System.Text.Json;
using ralveto.db; 
using System.Text.Json.Serialization; 


namespace amazon.lib.db;

public class DocumentPartJsonTo
{
    public string uuid { get; set; }
    public string external_uuid { get; set; }
    public string document_uuid { get; set; }
    public int type { get; set; }
    public DocumentPartJsonTo(DocumentPart row, string document_uuid)
    {
        uuid = row.uuid;
        external_uuid = row.external_uuid;
        type = (int)row.type;
        this.document_uuid = document_uuid;
    }
    /// <summary>
    /// DocumentPartJson's implicit constructor calls this one, and a deserializer needs it to
    /// create instances.
    /// </summary>
    public DocumentPartJsonTo() { }
}

[JsonSerializable( typeof(System.Collections.Generic.List<DocumentPartJsonTo>), GenerationMode = JsonSourceGenerationMode.Serialization )]
internal partial class ListDocumentPartJsonToContext : JsonSerializerContext
{
}
