/*
 * A row that records one mesh id for each unique node id.
 */
using SQLite;
namespace ralveto.db
{
    public class NodeMeshInstance
    {
        [PrimaryKey, Unique]
        public int id { get; set; }
        public int mesh_id { get; set; }
    }
}
