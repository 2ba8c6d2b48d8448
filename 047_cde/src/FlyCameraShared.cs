using System;
using UnityEngine;

// Flies the main camera to a position and view direction: at once, or over a short flight
// advanced each frame by Tick (called from the camera's Update). A camera on a rig is moved the way
// the navigation holds it: the rig's pivot carries the position, its looks the direction.
public class FlyCameraShared
{
    public static FlyCameraShared Instance => aux.LSingleton<FlyCameraShared>.Instance;

    const float FlightSeconds = 0.5f;

    Vector3 _fromPos, _toPos;
    Quaternion _fromRot, _toRot;
    float _elapsed;
    Action _callback;

    public bool IsFlyCoroutineRunning { get; private set; }

    public void FlyCamera(Vector3 position, Vector3 forward, Vector3 up, bool quick = false, Action callback = null)
    {
        StopCameraFlyRoutine();
        var cam = Camera.main;
        if (cam == null) { callback?.Invoke(); return; }
        _toPos = position;
        _toRot = Quaternion.LookRotation(forward, up);
        if (quick)
        {
            Place(cam, _toPos, _toRot);
            callback?.Invoke();
            return;
        }
        _fromPos = cam.transform.position;
        _fromRot = cam.transform.rotation;
        _elapsed = 0f;
        _callback = callback;
        IsFlyCoroutineRunning = true;
    }

    public void FlyCameraJumpTo3D(Vector3 position, Vector3 forward, Vector3 up, bool immediately)
        => FlyCamera(position, forward, up, immediately);

    public void Tick()
    {
        if (!IsFlyCoroutineRunning) return;
        var cam = Camera.main;
        if (cam == null) { StopCameraFlyRoutine(); return; }
        _elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(_elapsed / FlightSeconds);
        Place(cam, Vector3.Lerp(_fromPos, _toPos, t), Quaternion.Slerp(_fromRot, _toRot, t));
        if (t < 1f) return;
        IsFlyCoroutineRunning = false;
        var callback = _callback;
        _callback = null;
        callback?.Invoke();
    }

    /// <summary>The camera put at the pose: on a rig, as the viewer places it (UnityHelpersShared.SetCameraTransformation:
    /// the rig's SetCameraRotation, then its pivot with the head's offset kept), else the camera itself.</summary>
    static void Place(Camera cam, Vector3 position, Quaternion rotation)
    {
        if (cam.GetComponentInParent<AdvancedCameraShared>() == null)
            cam.transform.SetPositionAndRotation(position, rotation);
        else
            aux.UnityHelpersShared.SetCameraTransformation(position, rotation);
    }

    public void StopCameraFlyRoutine()
    {
        IsFlyCoroutineRunning = false;
        _callback = null;
    }
}
