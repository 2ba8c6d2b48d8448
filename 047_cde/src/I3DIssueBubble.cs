/*
 * Contract for an issue bubble in 3D: visibility, position, scale animation, camera-facing
 * rotation, collider scaling, raycast testing and self-destruction.
 */
using UnityEngine;

public interface I3DIssueBubble
{
    Vector3 Position { get; }
    bool IsVisible { get; }
    void SetVisible(bool v);
    
    void StartScaleAnimation();
    void StopScaleAnimation();

    void SetPosition(Vector3 pos);
    
    void RotateOnCamera();
    void DestroySelf();

    void SetColliderMultiplier(float mult);
    bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane);
}
