// Written for the build: the ralveto.Utils helper the share GUI's far-scene check calls (042 AppShareGUIMaster.4.cs
// checkFarScene: a scene's root node placed at the scene centre, a node moved to its box origin).
using vim;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>The node's absolute transform with its origin moved to <paramref name="orig"/> (in the node's own axes).</summary>
        public static Transform_d BuildNodeTransform(Transform_d nodeAbs, Vector3d orig)
            => Transform_d.RelToAbs(nodeAbs, Transform_d.CreateTranslation(orig.x, orig.y, orig.z));
    }
}
