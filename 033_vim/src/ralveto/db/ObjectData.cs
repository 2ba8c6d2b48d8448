/*
 * A row holding a byte blob under a uint Id key, marked NoRowId.
 */
using SQLite;
using vim;

namespace ralveto.db
{
    [NoRowId]
    public class ObjectData
    {
        [PrimaryKey]
        public uint Id { get; set; }
        public byte[] data { get; set; }
    }
}
