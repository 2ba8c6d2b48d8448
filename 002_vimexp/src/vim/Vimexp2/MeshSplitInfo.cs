namespace vim.Vimexp2 {
    /// <summary>
    /// One part of a mesh split by polygon count: the polygons [start_poly, start_poly + num_polys)
    /// go to mesh, with meshData holding the part's own data.
    /// </summary>
    public class MeshSplitInfo {
        public vMesh mesh;
        public MeshData meshData;
        public int start_poly;
        public int num_polys;
    }
}
