/*
 * Extends the part JSON shape with revision_uuid and maps it back into a ralveto.db.DocumentPart;
 * the context gives source-generated metadata for lists of it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization; 


namespace amazon.lib.db;


public class DocumentPartJson : DocumentPartJsonTo
{
    public string revision_uuid { get; set; } 

    /// <summary>
    /// Only uuid, external_uuid and type go into the row; document_uuid and revision_uuid are
    /// dropped, and the int type is cast straight to the enum.
    /// </summary>
    public ralveto.db.DocumentPart get()
    {
        var row = new ralveto.db.DocumentPart
        {
            uuid = uuid,
            external_uuid = external_uuid,
            type = (ralveto.db.DocumentPartType)type
        };
        return row;
    } 
}

[JsonSerializable( typeof(System.Collections.Generic.List<DocumentPartJson>), GenerationMode = JsonSourceGenerationMode.Metadata )]
internal partial class ListDocumentPartJsonContext : JsonSerializerContext
{
}
