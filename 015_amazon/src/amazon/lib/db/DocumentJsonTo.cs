/*
 * Copies a Document row's uuid, external uuid and type into a JSON transfer object, storing the
 * type enum as an int.
 */
using System.Text.Json.Serialization;
using ralveto.db;

namespace amazon.lib.db;

public class DocumentJsonTo
{
    public string uuid { get; set; }

    public string external_uuid { get; set; }

    public int type { get; set; }

    public DocumentJsonTo(Document row)
    {
        uuid        = row.uuid;
        external_uuid= row.external_uuid;
        type        = (int)row.type;
    }

    public DocumentJsonTo(){}
}
