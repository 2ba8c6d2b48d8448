/*
 * A row mapping a long Id to its ParentProperties id, marked NoRowId.
 */
using SQLite;

namespace ralveto.db
{
    [NoRowId]
    public class ObjectPropertiesHierarchy
    {
        [PrimaryKey]
        public long Id { get; set; }
        public long ParentProperties { get; set; }
    }
}
