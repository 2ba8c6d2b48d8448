/*
 * Computes camera placements that frame an axis-aligned box and drives the shared fly camera to
 * them. It also holds a few navigation helpers: speed clamping, a layer mask and setting the orbit
 * pivot from a ray. The central method GetCameraByAABB maps the box corners into a camera-aligned
 * basis. It takes the larger of the box's scaled width and its height, adds the mean depth of the
 * corners, and backs off from the box center along the view direction by that distance scaled by
 * the zoom factor. The other public entry points either fly the camera to that position or wrap it
 * into a ClashesAPI camera.
 */
using UnityEngine;
using aux;
using Evvirel.Clashes;
using System.Collections.Generic;

public static class AdvancedCameraHelper
{
    /// <summary>
    /// Read from Camera3d on every access, so the helpers always use the current view direction.
    /// </summary>
    static Transform cameraTranfsorm => aux.UnityHelpersShared.Camera3d.transform;

    public static bool IgnoreTransparentForNav => SettingsServiceBase.ignoreTransparentOnClick;

    /// <summary>
    /// Keeps the current view direction and only moves the camera; the up vector is derived from
    /// forward so the flight does not roll.
    /// </summary>
    public static void FitCameraByAABB(Vector3 min, Vector3 max, bool immediately, float zoomFactor01 = 0.5f)
    {
        Vector3 forward = cameraTranfsorm.forward;
        Vector3 camPos = GetCameraByAABB(forward, min, max, zoomFactor01);
        aux.LSingleton<FlyCameraShared>.Instance.FlyCamera(camPos, forward, Scene3DHelperShared.CalculateUp(forward), immediately, null);
    }

    public static ClashesAPI.Camera GetCameraByAABB(Vector3 min, Vector3 max, float zoomFactor01)
    {
        Vector3 forward = cameraTranfsorm.forward;
        Vector3 camPos = GetCameraByAABB(forward, min, max, zoomFactor01);
        return ClashCameraHelper.GetClashCamera(camPos, forward);
    }

    /// <summary>
    /// Same as the overload above, but with an explicit view direction and the default zoom factor
    /// of 0.5.
    /// </summary>
    public static void FitCameraByAABB(Vector3 forward, Vector3 min, Vector3 max, bool immediately)
    {
        Vector3 camPos = GetCameraByAABB(forward, min, max);
        aux.LSingleton<FlyCameraShared>.Instance.FlyCamera(camPos, forward, Scene3DHelperShared.CalculateUp(forward), immediately, null);
    }

    public static Vector3 GetCameraByAABB(Vector3 forward, Vector3 min, Vector3 max, float zoomFactor01 = 0.5f)
    {
        forward = forward.normalized;
        Vector3 up = Scene3DHelperShared.CalculateUp(forward);
        // Up and forward from CalculateUp give the third axis, so right, up and forward form the
        // camera's local frame.
        Vector3 right = Vector3.Cross(up, forward);

        // Matrix4x4 takes columns, so this maps camera-local coordinates to world directions; its
        // inverse maps world points into the camera frame.
        var rotationMat = new Matrix4x4(right, up, forward, new Vector4(0, 0, 0, 1));
        var invRotMat = rotationMat.inverse;

        Vector3 diffVec = max - min;
        Vector3 center = 0.5f * (min + max);

        // All eight corners of the box: min and the three corners one edge away from it, then max
        // and the three corners one edge away from it.
        var corners = new List<Vector3> {
            min,
            min + new Vector3(diffVec.x, 0, 0),
            min + new Vector3(0, diffVec.y, 0),
            min + new Vector3(0, 0, diffVec.z),
            max,
            max - new Vector3(diffVec.x, 0, 0),
            max - new Vector3(0, diffVec.y, 0),
            max - new Vector3(0, 0, diffVec.z),
        };

        // Mean absolute distance of the corners from the plane through the center facing forward;
        // it approximates how deep the box reaches toward the camera.
        var centerPlane = new Plane(forward, center);
        float deltaMeanDist = 0;
        for (int i = 0; i < corners.Count; i++)
        {
            float dist = Mathf.Abs(centerPlane.GetDistanceToPoint(corners[i]));
            deltaMeanDist += dist;
        }
        deltaMeanDist /= corners.Count;

        for (int i = 0; i < corners.Count; i++)
        {
            // The Vector3 widens to a Vector4 with w = 0, so only rotation applies; after this, x
            // and y are the corners' extents across the screen.
            corners[i] = invRotMat * corners[i];
        }

        float maxX = float.MinValue;
        float minX = float.MaxValue;
        float maxY = float.MinValue;
        float minY = float.MaxValue;
        for (int i = 0; i < corners.Count; i++)
        {
            if (corners[i].x > maxX)
                maxX = corners[i].x;
            if (corners[i].x < minX)
                minX = corners[i].x;
            if (corners[i].y > maxY)
                maxY = corners[i].y;
            if (corners[i].y < minY)
                minY = corners[i].y;
        }

        // Width counts at 55% against full height. Example, assuming the frame lines up with the
        // world axes and the box is 10 by 4 by 2: diagX = 5.5, diagY = 4 and every corner is 1
        // from the plane, so distance = 5.5 + 1 = 6.5, unchanged at zoom 0.5.
        const float ContainsDiag = 0.55f;
        float diagX = ContainsDiag * (maxX - minX);
        float diagY = maxY - minY;
        float distance = Mathf.Max(diagX, diagY) + deltaMeanDist;
        distance = GetDistanceByZoomFator(distance, zoomFactor01);

        return center - distance * forward;
    }

    /// <summary>
    /// Maps zoomFactor01 linearly to a multiplier of 0.4 + 1.2 * zoomFactor01: 0 gives 0.4, 0.5
    /// gives 1.0, 1 gives 1.6.
    /// </summary>
    public static float GetDistanceByZoomFator(float distance, float zoomFactor01)
    {
        const float MinZoomFactor = 0.4f;
        return distance * (MinZoomFactor + (1.0f - MinZoomFactor) * (2 * zoomFactor01));
    }

    public static float ClampSpeed(float speed) =>
        Mathf.Clamp(speed, minSpeed, maxSpeed);

    /// <summary>
    /// Public and mutable, so ClampSpeed uses whatever bounds are set at call time.
    /// </summary>
    public static float minSpeed = 1.0f;
    public static float maxSpeed = 500.0f;

    /// <summary>
    /// Bitmask of the four named layers, recomputed by name lookup on each access.
    /// </summary>
    public static int caveCamerasExcludes => 1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("UI5") | 1 << LayerMask.NameToLayer("VR_iGUI") | 1 << LayerMask.NameToLayer("360view");


    /// <summary>Returns false if nothing was set : no camera or the marker is in the air</summary>
    public static bool UpdatePivotByRay(Ray ray, bool animate = true)
    {
        var cam3d = aux.UnityHelpersShared.Camera3d;
        if (cam3d != null && Scene.vimRoot != null)
        {
            Vector3? res = null;

            // The cast reaches only as far as the camera's far clip plane and only hits scene
            // layers; the transparency option comes from settings.
            if (aux.UnityHelpersShared.Raycast(ray, out var hit, cam3d.farClipPlane, Clicks3DHelperShared.maskOnlyScene, AdvancedCameraHelper.IgnoreTransparentForNav, false))
                res = hit;

            if (res != null)
            {
                Scene3DHelperShared.SetOrbitPoint(res, animate);
                return true;
            }
        }

        return false;
    }
}
