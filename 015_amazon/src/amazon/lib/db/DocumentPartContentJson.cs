/*
 * Turns a JSON content record into a DocumentPartContent by casting its type and subtype to enums,
 * and returns its uuid and byte-encoded location through out parameters.
 */
using ralveto.db;
namespace amazon.lib.db;

public class DocumentPartContentJson : DocumentPartContentJsonTo
{
	public string revision_uuid { get; set; }

	public DocumentPartContent get(out string content_uuid, out byte[] loc)
	{
		DocumentPartContent dpc = new()
		{
			type = (DocumentContentType)this.type,
			sub_type = (DocumentContentSubType)this.subtype
		};
		content_uuid = this.uuid;
		loc = UtilsJson.LocationToBytes(this.location);
		return dpc;
	}
}
