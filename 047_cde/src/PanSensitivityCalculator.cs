/*
 * Estimates pan distance per screen pixel along X and Y by raycasting into the scene and scaling
 * camera clip-space axes by the hit distance. Recalculate and RecalculateFast rebuild the cached
 * estimate from batches of rays, keeping the smallest hit result or restoring the previous value
 * when nothing hits. GetSensitivity, the per-call read, refines the cache with few rays and limits
 * how fast the returned magnitude may grow.
 */
using System.Linq;
using aux;
using settings;
using UnityEngine;

public class PanSensitivityCalculator
{
    /// <summary>
    /// Returned while no ray has hit yet, and the first reference for the growth cap.
    /// </summary>
    private readonly Vector2 defaultSensitivity = Vector2.one * 0.05f;

    private const float minimalDistanceSensitivity = 4f;
    private const float maxPanSensitivityGainPerSecond = 0.25f;
    private const float tabletsAdditionalSensitivityMultiplier = 2f;

    private Vector2? calculatedSensitivity = null;

    private Vector2 CalculatedSensitivityOrDefault => calculatedSensitivity ?? defaultSensitivity;

    /// <summary>
    /// Set when a recalculation missed and restored the older value; GetSensitivity then searches
    /// with several rays instead of one.
    /// </summary>
    private bool usingPreviousSensitivity = false;
    private Vector2 lastSensitivity;

    public PanSensitivityCalculator()
    {
        lastSensitivity = defaultSensitivity;
    }

    /// <summary>
    /// All first-batch rays are cast and the smallest result kept; the second batch is tried only
    /// if none of them hit.
    /// </summary>
    public void Recalculate(float raycastDistance, bool ignoreTransparent)
    {
        RaycastAndUpdateOrUsePrevious(GetManyRays(true), GetManyRays(false),
            raycastDistance, ignoreTransparent);
    }

    public void RecalculateFast(float raycastDistance, bool ignoreTransparent)
    {
        RaycastAndUpdateOrUsePrevious(GetLessRays(), null, raycastDistance, ignoreTransparent);
    }

    public Vector2 GetSensitivity(float raycastDistance, bool ignoreTransparent)
    {
        // Without a fresh value, rays are cast until one hits; with one, a single ray per call can
        // only lower it.
        if (!calculatedSensitivity.HasValue || usingPreviousSensitivity)
        {
            TryRaycastLessAndUpdateSensitivity(raycastDistance, ignoreTransparent);
        }
        else
        {
            TryRaycastOneAndUpdateSensitivity(raycastDistance, ignoreTransparent);
        }

        var sensitivity = CalculatedSensitivityOrDefault;
        sensitivity = PreventSensetivityJumps(sensitivity);

        lastSensitivity = sensitivity;
        return sensitivity;
    }

    private void TryRaycastLessAndUpdateSensitivity(float raycastDistance, bool ignoreTransparent)
    {
        foreach (var ray in GetLessRays())
        {
            // Stops at the first hit, because a hit sets the value and clears the flag; this keeps
            // the first hit, not the smallest.
            if (calculatedSensitivity.HasValue && !usingPreviousSensitivity) break;
            var newSensitivity = RaycastSensitivity(ray, raycastDistance, ignoreTransparent);
            if (newSensitivity.HasValue)
            {
                calculatedSensitivity = newSensitivity;
                usingPreviousSensitivity = false;
            }
        }
    }

    private Vector2 PreventSensetivityJumps(Vector2 sensitivity)
    {
        // Only increases are capped, by 0.25 per second of frame time: with 0.02 s, last magnitude
        // 0.1 and new 0.2, the result keeps the new direction at magnitude 0.105.
        var allowedSensetivityGain = maxPanSensitivityGainPerSecond * Time.deltaTime;

        var diffMagnitude = sensitivity.magnitude - lastSensitivity.magnitude;
        if (diffMagnitude > allowedSensetivityGain)
            sensitivity = sensitivity.normalized * (lastSensitivity.magnitude + allowedSensetivityGain);

        return sensitivity;
    }

    private void RaycastAndUpdateOrUsePrevious(System.Collections.Generic.IEnumerable<Ray> obligatorilyRays, System.Collections.Generic.IEnumerable<Ray> auxiliaryRays, float raycastDistance, bool ignoreTransparent)
    {
        var prevSensitivity = calculatedSensitivity;

        // Cleared so the minimum below covers only this call's hits.
        calculatedSensitivity = null;

        if (obligatorilyRays != null)
        {
            foreach (var ray in obligatorilyRays)
            {
                var sensitivity = RaycastSensitivity(ray, raycastDistance, ignoreTransparent);
                if (sensitivity.HasValue)
                {
                    if (!calculatedSensitivity.HasValue)
                        calculatedSensitivity = sensitivity;
                    else
                    {
                        // Sensitivity grows with hit distance, so the smallest magnitude favours
                        // the closest hit.
                        if (sensitivity.Value.magnitude < calculatedSensitivity.Value.magnitude)
                        {
                            calculatedSensitivity = sensitivity;
                        }
                    }
                }
            }
        }

        // Fallback batch: casting stops at its first hit, whatever its size.
        if (!calculatedSensitivity.HasValue && auxiliaryRays != null)
        {
            foreach (var ray in auxiliaryRays)
            {
                if (calculatedSensitivity.HasValue)
                    break;

                calculatedSensitivity = RaycastSensitivity(ray, raycastDistance, ignoreTransparent);
            }
        }

        // A miss restores and flags the old value; a miss with no old value leaves it null, so
        // callers get the default.
        if (!calculatedSensitivity.HasValue && prevSensitivity.HasValue)
        {
            calculatedSensitivity = prevSensitivity;
            usingPreviousSensitivity = true;
        }
        else
        {
            usingPreviousSensitivity = false;
        }
    }

    private void TryRaycastOneAndUpdateSensitivity(float raycastDistance, bool ignoreTransparent)
    {
        var cameraRay = UnityHelpersShared.GetCameraForwardRay().Value;
        // Cone arguments change with the frame count so successive frames probe different
        // directions; frame 10 gives offset 1110 % 360 = 30 and 40 % 11 = 7.
        var horizontalOffset = (Time.frameCount * 111) % 360;
        var raysMaxAngle = (Time.frameCount * 4) % 11;
        var cnt = 1;
        var ray = SceneBinding.EnumerateRaysInCone(cameraRay.origin, cameraRay.direction, cnt, raysMaxAngle, horizontalOffset).First<Ray>();

        var sensitivity = RaycastSensitivity(ray, raycastDistance, ignoreTransparent);
        if (sensitivity.HasValue)
        {
            if (!calculatedSensitivity.HasValue)
            {
                calculatedSensitivity = sensitivity;
                usingPreviousSensitivity = false;
            }
            else if (sensitivity.Value.magnitude < calculatedSensitivity.Value.magnitude)
            {
                calculatedSensitivity = sensitivity;
            }
        }
    }

    /// <summary>
    /// Iterator: the mouse and camera rays are read when enumeration starts. The first part yields
    /// mouse ray, camera ray and a cone around the mouse; the second a cone around the camera, then
    /// one around the mouse.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Ray> GetManyRays(bool firstPart)
    {
        var cameraRay = UnityHelpersShared.GetCameraForwardRay().Value;
        var mouseRay = UnityHelpersShared.GetRayFromMouse();

        if (firstPart)
        {
            yield return mouseRay;
            yield return cameraRay;

            var rayMaxAngle = 4;
            foreach (var ray in SceneBinding.EnumerateRaysInCone(mouseRay.origin, mouseRay.direction, rayMaxAngle, 15, 0))
                yield return ray;
        }
        else
        {
            var rayMaxAngle = 3;
            foreach (var ray in SceneBinding.EnumerateRaysInCone(cameraRay.origin, cameraRay.direction, rayMaxAngle, 15, 20))
                yield return ray;

            rayMaxAngle = 3;

            foreach (var ray in SceneBinding.EnumerateRaysInCone(mouseRay.origin, mouseRay.direction, rayMaxAngle, 30, 30))
                yield return ray;
        }
    }

    private System.Collections.Generic.IEnumerable<Ray> GetLessRays()
    {
        var mouseRay = UnityHelpersShared.GetRayFromMouse();
        // The ray under the cursor comes first, so callers that stop at the first hit prefer it.
        yield return mouseRay;

        var cameraRay = UnityHelpersShared.GetCameraForwardRay().Value;
        yield return cameraRay;

        // Frame 10 gives offset 70 and maximum angle 15 + 40 % 15 = 25; the maximum always stays
        // within 15 to 29.
        var horizontalOffset = (Time.frameCount * 7) % 360;
        var raysMaxAngle = 15 + (Time.frameCount * 4) % 15;
        var raysMinAngle = 2;

        foreach (var ray in SceneBinding.EnumerateRaysInCone(cameraRay.origin, cameraRay.direction, raysMinAngle, raysMaxAngle, horizontalOffset))
            yield return ray;
    }

    private Vector2? RaycastSensitivity(Ray ray, float raycastDistance, bool ignoreTransparent)
    {
        var nativeCamera = UnityHelpersShared.Camera3d;

        if (UnityHelpersShared.Raycast(ray,
            out var raycastHit, raycastDistance,
            Clicks3DHelperShared.maskOnlyScene,
            ignoreTransparent, false))
        {
            var clipFromWorld = nativeCamera.projectionMatrix * nativeCamera.worldToCameraMatrix;
            var worldFromClip = clipFromWorld.inverse;

            // Distance to the hit point, doubled when not standalone and raised to at least 4: 1.5
            // becomes 3, then 4.
            var previousRaycastedModelDistance = (ray.origin - raycastHit).magnitude;
            if (!RuntimePropertiesShared.IsStandalone.Value)
            {
                previousRaycastedModelDistance *= 2;
            }
            previousRaycastedModelDistance = Mathf.Max(previousRaycastedModelDistance, minimalDistanceSensitivity);

            var xVectorClip = new Vector3(1, 0, 0);
            var yVectorClip = new Vector3(0, 1, 0);

            var xVectorInCameraSpace = worldFromClip.MultiplyVector(xVectorClip);
            var yVectorInCameraSpace = worldFromClip.MultiplyVector(yVectorClip);

            var margins = CameraArea.Instance.GetCurrentNativeMargins();
            // Transformed clip-axis length × 2 × distance ÷ pixels left after margins: length 1,
            // distance 4 and 1000 usable pixels give 0.008.
            var sensitivityX = Mathf.Abs(xVectorInCameraSpace.magnitude * 2 * previousRaycastedModelDistance / (Screen.width - margins.right - margins.left));
            var sensitivityY = Mathf.Abs(yVectorInCameraSpace.magnitude * 2 * previousRaycastedModelDistance / (Screen.height - margins.bottom - margins.top));

            return new Vector2(sensitivityX, sensitivityY);
        }

        return null;
    }
}
