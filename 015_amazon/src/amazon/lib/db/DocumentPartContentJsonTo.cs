/*
 * Flattens a ralveto.db.DocumentPartContent row into a JSON-ready object: its type and sub_type
 * enums become ints, and a caller-supplied location byte array becomes a string.
 */
using System.Text.Json.Serialization; 


namespace amazon.lib.db;


public class DocumentPartContentJsonTo
{
    public string uuid { get; set; }
    public string document_part_uuid { get; set; }
	public int type { get; set; }
	public int subtype { get; set; }
	public string location { get; set; }

	/// <summary>
	/// Of the row, only type and sub_type are read; the uuid, location bytes and parent part uuid
	/// all come from the caller.
	/// </summary>
	public DocumentPartContentJsonTo(ralveto.db.DocumentPartContent row, string row_uuid, byte[] row_location, string document_part_uuid)
    {
        uuid = row_uuid;
        type = (int)row.type;
        subtype = (int)row.sub_type;
        this.document_part_uuid = document_part_uuid;
        location = UtilsJson.LocationToString(row_location);
    }
    public DocumentPartContentJsonTo() { }
}
