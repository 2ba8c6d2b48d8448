// Written from its callers: SceneBuilder's raycast settings and hit (the hit object is a scene Obj such as
// ObjRender, or a GameObject hit through physics).
using UnityEngine;

public sealed partial class SceneBuilder
{
    public struct RaycastArgs
    {
        public float Distance;
        public int LayerMask;
        public bool UsePhysics;
        public bool ignoreTransparency;
        public bool ignoreClipping;
    }

    public struct RaycastHitObj
    {
        public object obj;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public bool backface;
    }
}
