/*
 * Adds revision_uuid to the inherited document fields and converts them back into a
 * ralveto.db.Document.
 */
namespace amazon.lib.db
{
    public class DocumentJson : DocumentJsonTo
    {
        public string revision_uuid { get; set; }

        public ralveto.db.Document get()
        {
            // Only uuid, external_uuid and type are copied, so revision_uuid is dropped.
            var obj = new ralveto.db.Document()
            {
                uuid = this.uuid,
                external_uuid = this.external_uuid,
                type = (ralveto.db.DocumentType)this.type,
            };
            return obj;
        }
    }
}
