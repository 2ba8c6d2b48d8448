// Written from its callers: per-object constants of a regular instance (its fragment slice in the cad part,
// its slice in the instance's ofragments, and the mesh hash built from the fragment definitions).
public sealed partial class SceneBuilder
{
    public struct ObjRegularConst
    {
        public int fragment_index;
        public int fragment_count;
        public int ofragment_index;
        public int mesh_hash;
    }
}
