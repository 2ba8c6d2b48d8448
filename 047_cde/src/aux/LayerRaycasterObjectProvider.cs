/*
 * Among the objects on chosen layers that a ray hits, picks the one whose transform lies closest
 * to the ray line, weighted by distance. Hits go into a buffer created in Awake, each hit's
 * transform position is scored, and the lowest score wins. GetObjectNearestToRay returns that
 * hit's GameObject, or null when nothing is hit.
 */
using UnityEngine;

namespace aux
{
    public sealed class LayerRaycasterObjectProvider : MonoBehaviour
    {
        /// <summary>
        /// At most this many hits are collected per cast; any further hits are left out of the
        /// comparison.
        /// </summary>
        [SerializeField] private int _bufferSize = 2;
        [LayerMask][SerializeField] private int _layersMask;
        private RaycastHit[] hitsBuffer;

        void Awake()
        {
            hitsBuffer = new RaycastHit[_bufferSize];
        }

        public bool TryGetNearestHitToRay(Ray ray, out RaycastHit nearestHit)
        {
            // The cast reaches as far as the shared 3D camera's far clip plane.
            int hitsCount = Physics.RaycastNonAlloc(ray, hitsBuffer, UnityHelpersShared.Camera3d.farClipPlane, _layersMask);

            if (hitsCount < 1)
            {
                nearestHit = default;
                return false;
            }

            nearestHit = hitsBuffer[0];
            if (hitsCount < 2)
            {
                return true;
            }

            // Every collected hit is compared, rather than relying on the order in which the
            // buffer was filled.
            float nearestRelativeDist = CalculateRelativeDist(nearestHit);

            for (int i = 1; i < hitsCount; i++)
            {
                RaycastHit curHit = hitsBuffer[i];
                float curRelativeDist = CalculateRelativeDist(curHit);
                if (curRelativeDist < nearestRelativeDist)
                {
                    nearestRelativeDist = curRelativeDist;
                    nearestHit = curHit;
                }
            }

            return true;

            float CalculateRelativeDist(RaycastHit raycastHit)
            {
                Vector3 hitPosition = raycastHit.transform.position;
                float magnitude = Vector3.Cross(ray.direction, hitPosition - ray.origin).magnitude; // distance from the ray
                float rayOriginDist = (hitPosition - ray.origin).magnitude; // distance from ray origin
                // The score is the distance from the ray line divided by the square root of the
                // distance from the origin, so farther objects are favoured somewhat. An object 1
                // unit off the ray and 4 away scores 0.5, while one 1.5 off and 25 away scores 0.3
                // and wins. The score uses the transform position, not the hit point.
                return magnitude / Mathf.Sqrt(rayOriginDist);
            }
        }


        public GameObject GetObjectNearestToRay(Ray ray)
        {
            return TryGetNearestHitToRay(ray, out RaycastHit nearestHit) ? nearestHit.transform.gameObject : null;
        }
    }
}
