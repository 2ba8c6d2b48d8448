/*
 * Computes default positions for a new ruler in front of the 3D camera. GetStartPos casts a ray
 * through the view centre, or through a point left of centre in VR. It places the midpoint two
 * thirds of the way to the hit, but no farther than 14 units along the camera's forward direction.
 * It then returns two points offset to the left and right of that midpoint along the camera's
 * right vector. The AdjustStartPositions overloads move the second point when the pair is
 * degenerate.
 */
using UnityEngine;
using aux;

namespace RulerSystem
{
    public static class RulerStartPositionModification
    {
        private const float DefaultStartCreationDistance = 14f;
        private const float DistanceDivisionCoef = 2f / 3f;

        public static (Vector3 First, Vector3 Second) GetStartPos()
        {
            var cameraTransform = UnityHelpersShared.Camera3d.transform;
            var pos = cameraTransform.position;

            var viewportPos = new Vector3(0.5f, 0.5f, 0f);
            if (VRManagerShared.Active)
            {
                viewportPos = new Vector3(0.35f, 0.5f, 0f);
            }

            var ray = UnityHelpersShared.Camera3d.ViewportPointToRay(viewportPos);
            if (Clicks3DHelperShared.RaycastScene(ray, out var hit,
                    SettingsServiceBase.ignoreTransparentOnClick))
            {
                // For example, a hit 9 units away puts the midpoint 6 units toward the hit. A hit
                // 30 units away, or no hit at all, puts it 14 units straight along forward.
                if ((hit.point - cameraTransform.position).magnitude > DefaultStartCreationDistance)
                {
                    pos += DefaultStartCreationDistance * cameraTransform.forward;
                }
                else
                {
                    pos += (hit.point - cameraTransform.position) * DistanceDivisionCoef;
                }
            }
            else
            {
                pos += DefaultStartCreationDistance * cameraTransform.forward;
            }

            // The camera's right vector is unit length, so the two points are 2 units apart,
            // centred on pos.
            var dir = cameraTransform.right;
            var posA = pos - dir;
            var posB = pos + dir;
            return (posA, posB);
        }

        public static Vector3 GetOnePointStartPos()
        {
            var (posA, posB) = GetStartPos();
            return Vector3.Lerp(posA, posB, .5f);
        }

        public static void AdjustStartPositions(ref Vector3 first, ref Vector3 second)
        {
            // A squared distance under 0.01 means the points are less than 0.1 apart. In that case
            // the second point is pushed one unit to the camera's right.
            if ((second - first).sqrMagnitude < 0.01f)
            {
                second += UnityHelpersShared.Camera3d.transform.right;
            }
        }

        public static void AdjustStartPositions(ref Vector3 first, ref Vector3 second, in Vector3 normal)
        {
            // If the points lie almost in the plane of normal (absolute dot product under 0.01),
            // the second point is moved one unit along normal. Identical points normalize to a
            // zero vector, which also passes this test.
            var direction = (first - second).normalized;
            if (Mathf.Abs(Vector3.Dot(normal, direction)) < 0.01f)
            {
                second += 1f * normal;
            }
        }
    }
}
