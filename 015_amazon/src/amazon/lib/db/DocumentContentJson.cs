/*
 * Builds a ralveto DocumentContent from this record, casting type and subtype to the ralveto
 * enums; uuid and converted location bytes go out separately.
 */
namespace amazon.lib.db
{
    public class DocumentContentJson : DocumentContentJsonTo
    {
        public string revision_uuid { get; set; }

        public ralveto.db.DocumentContent @get(out string content_uuid, out byte[] loc)
        {
            var content = new ralveto.db.DocumentContent
            {
                type = (ralveto.db.DocumentContentType)type,
                sub_type = (ralveto.db.DocumentContentSubType)subtype
            };
            // These come back through out parameters; the new content object does not hold them.
            content_uuid = uuid;
            loc = UtilsJson.LocationToBytes(location);
            return content;
        }
    }
}
