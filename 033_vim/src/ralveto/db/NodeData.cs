/*
 * A sqlite-net row keyed by node id, with optional mesh, mesh count and skin ids and two
 * transforms stored as bytes.
 */
using SQLite;
namespace ralveto.db
{
    public class NodeData
    {
        [PrimaryKey, Unique]
        public int id { get; set; }

        public int? mesh_id { get; set; }
        public int? mesh_count { get; set; }
        public int? skin_id { get; set; }
        public byte[] transform { get; set; }
        public byte[] geom_transform { get; set; }
    }
}
