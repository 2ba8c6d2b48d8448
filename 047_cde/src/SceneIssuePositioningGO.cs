/*
 * Positioning bubble for a non-stamp issue. It shows and moves a bubble transform, turns it toward
 * the camera, pulses it through MarkerPulseAnimation and hit-tests rays against its own box
 * collider. Visibility toggles the whole GameObject.
 */
using UnityEngine;

public class SceneIssuePositioningGO : MonoBehaviour, I3DIssueBubble
{
    [SerializeField] private Transform bubbleTransform;

    [SerializeField] private BoxCollider mcollider;

    [SerializeField] private MarkerPulseAnimation scaleAnimation;

    private Vector3 originalColliderSize = Vector3.one;

    public bool IsVisible => gameObject.activeSelf;
    public Vector3 Position => bubbleTransform.position;

    private void Awake()
    {
        // The size is stored once so SetColliderMultiplier always scales from the original: a
        // multiplier of 2 and then 3 gives 3x, not 6x.
        this.originalColliderSize = this.mcollider.size;
    }

    public void SetVisible(bool active)
    {
        this.gameObject.SetActive(active);
    }

    public void SetPosition(Vector3 pos)
    {
        this.bubbleTransform.position = pos;
    }


    public void RotateOnCamera()
    {
        SceneIssueBase.RotateIssueToCamera(bubbleTransform);
    }

    public void StartScaleAnimation()
    {
        scaleAnimation.StartScaleAnimation();
    }

    public void StopScaleAnimation()
    {
        scaleAnimation.StopScaleAnimation();
    }

    public void SetColliderMultiplier(float mult)
    {
        this.mcollider.size = this.originalColliderSize * mult;
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane)
    {
        return mcollider.Raycast(ray, out hit, farClipPlane);
    }

    public void DestroySelf()
    {
        GameObject.Destroy(this.gameObject);
    }
}
