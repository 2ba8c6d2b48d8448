/*
 * A row that ties an entity id to a node id and its parent id.
 */
using SQLite;
namespace ralveto.db
{
    public class NodeInstance
    {
        public int entity_id { get; set; }
        public int id { get; set; }
        public int parent_id { get; set; }
    }
}
