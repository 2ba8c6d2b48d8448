/*
 * Carries one node's transforms and optional mesh and skin indices.
 */
using vim;

namespace vimexp
{
 public class NodeData
    {
        public vim.Transform_d transform;
        public vim.Transform_d geometryTransform;
        public int? meshId;
        public int? meshCount;
        public int? skinId;
    }
}
