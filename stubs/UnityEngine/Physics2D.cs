// Stand-in for UnityEngine's 2D physics queries (Physics2D, RaycastHit2D) and UnityEngine.UI's
// StencilMaterial cache, as the viewer's VR UI calls them: the stand-in's scenes hold no 2D
// colliders, so a ray meets none; no stencil materials are made, so the cache has nothing to drop.
namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public float fraction { get; set; }
    }

    public static class Physics2D
    {
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance, int layerMask) => new RaycastHit2D[0];
    }
}

namespace UnityEngine.UI
{
    public static class StencilMaterial
    {
        public static void ClearAll() { }
    }
}
