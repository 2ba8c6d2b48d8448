// Written from its callers: the ray and hit record SceneBuilder passes to Fragment.Intersect (ray in the
// object's local space; on a hit the fragment writes the face normal, backface flag and triangle corners).
using UnityEngine;

public sealed partial class SceneBuilder
{
    public struct IntersectData
    {
        public Vector3 raySource;
        public Vector3 rayTarget;
        public Vector3 normal;
        public bool backface;
        public Vector3 vert0;
        public Vector3 vert1;
        public Vector3 vert2;
    }
}
