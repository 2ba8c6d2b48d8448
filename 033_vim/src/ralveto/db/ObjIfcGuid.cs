/*
 * A row pairing an EvvirelId with an IfcGuid string; it declares no key.
 */
using SQLite;

namespace ralveto.db
{
    public class ObjIfcGuid
    {
        public long EvvirelId { get; set; }
        public string IfcGuid { get; set; }
    }
}
