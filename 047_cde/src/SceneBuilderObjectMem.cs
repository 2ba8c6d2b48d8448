/*
 * Runtime copy of an object definition: its transform, tree index, bits and the fragment index and
 * count it refers to.
 */
using vim;
public sealed partial class SceneBuilder
{
    public struct ObjectMem
    {
        public UnityEngine.Matrix4x4 matrix;
        public int tree_index;
        public int bits;
        public int fragment_index;
        public int fragment_count;
        public ObjectMem(Object3Def def)
        {
            // Only the top three rows come from the definition. The bottom row is forced to
            // 0,0,0,1, so the matrix is always affine.
            this.matrix = new UnityEngine.Matrix4x4()
            {
                m00 = def.matrix.m00,
                m01 = def.matrix.m01,
                m02 = def.matrix.m02,
                m03 = def.matrix.m03,
                m10 = def.matrix.m10,
                m11 = def.matrix.m11,
                m12 = def.matrix.m12,
                m13 = def.matrix.m13,
                m20 = def.matrix.m20,
                m21 = def.matrix.m21,
                m22 = def.matrix.m22,
                m23 = def.matrix.m23,
                m30 = 0,
                m31 = 0,
                m32 = 0,
                m33 = 1
            };
            this.tree_index = def.tree_index;
            this.bits = def.bits;
            this.fragment_index = def.fragment_index;
            this.fragment_count = def.fragment_count;
        }
    }
}
