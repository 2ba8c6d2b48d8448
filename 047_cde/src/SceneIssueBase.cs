/*
 * Base MonoBehaviour for an issue pin in the scene. Its renderer and collider follow a combined
 * value of four visibility flags: regular, dynamic (camera-relative, decided by subclasses), map
 * and local. The owner sets the regular flag and calls ManualUpdate each frame, passing the
 * orthographic size or null. ManualUpdate refreshes the dynamic flag. In orthographic view it
 * flips the pin in or out by map clipping level and scales it with the ortho size; in perspective
 * view it turns the pin toward the camera.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using aux;
using UnityEngine;
using ralveto;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public abstract class SceneIssueBase : MonoBehaviour
{
    const string selectedString = " currentSelectedIssue";

    [SerializeField]
    protected Collider mCollider;
    [SerializeField]
    protected Renderer mRenderer;
    [SerializeField]
    Transform scaleTransform;

    /// <summary>
    /// Four slots indexed by the VISIBLE_ constants. Its Value and OnChanged carry the combined
    /// result, which Awake wires to VisibleFlags_OnStateChanged.
    /// </summary>
    FlagsAllTrueStruct isVisibleFlags = new FlagsAllTrueStruct(4);
    /// <summary>
    /// Kept outside the flags so EnableRendering can hide the renderer while the collider still
    /// follows visibility.
    /// </summary>
    bool isRendering = true;

    const int VISIBLE_REGULAR = 0;
    const int VISIBLE_DYNAMIC = 1;
    const int VISIBLE_MAP = 2;
    const int VISIBLE_LOCAL = 3;

    protected Transform cameraTransform;

    protected Transform cachedTransform;

    public MarkerComponent issue { get; private set; }

    bool selected;

    /// <summary>
    /// Converts ortho size to pin scale; for example, ortho size 50 gives a local scale of 0.08 *
    /// 50 = 4.
    /// </summary>
    const float OrthoSizeToScaleMult = 0.08f;
    Coroutine coroutine;
    /// <summary>
    /// Previous-frame state, so ManualUpdate starts a flip animation only when something changes
    /// rather than every frame.
    /// </summary>
    bool lastVisibleOnMap;
    bool lastCameraTypeOrthographic;
    bool caveOrVr;
    
    public abstract bool IsClash();
    public abstract void SetStatusColor(Color color);
    public abstract Color GetColor();


    protected virtual void Awake()
    {
        cachedTransform = transform;

        cameraTransform = UnityHelpersShared.CameraTransform;
        isVisibleFlags.OnChanged += VisibleFlags_OnStateChanged;
        // Read once here; ManualUpdate uses this cached value when turning the pin to the camera.
        caveOrVr = RuntimePropertiesShared.Instance.CaveOrVr.Value;
    }

    public void ToggleSelectView(bool isSelected)
    {
        // Same-state calls return early, so the subclass hooks run once per real transition.
        if (selected == isSelected)
        {
            return;
        }
        
        selected = isSelected;
        if (selected)
        {
            HandleSelected();
        }
        else
        {
            HandleUnselected();
        }
    }

    protected virtual void HandleSelected()
    {
    }

    protected virtual void HandleUnselected()
    {
    }

    public virtual void SetIssue(MarkerComponent issue)
    {
        this.issue = issue;
    }

    public void EnableRendering(bool value)
    {
        isRendering = value;
        // Applies the current combined value at once, because changing isRendering does not fire
        // the flags' OnChanged.
        VisibleFlags_OnStateChanged(isVisibleFlags.Value);
    }

    protected void SetLocalVisibility(bool value)
    {
        isVisibleFlags.Set(VISIBLE_LOCAL, value);
    }

    void VisibleFlags_OnStateChanged(bool isVisible)
    {
        ToggleRenderer(isRendering && isVisible);
        ToggleCollider(isVisible);
    }

    protected virtual void ToggleRenderer(bool state)
    {
        mRenderer.forceRenderingOff = !state;
    }

    protected virtual void ToggleCollider(bool state)
    {
        if (mCollider != null)
        {
            mCollider.enabled = state;
        }
    }

    public void ToggleVisible(bool visible)
    {
        isVisibleFlags.Set(VISIBLE_REGULAR, visible);
        // Dynamic visibility is refreshed when the pin is shown, so it doesn't wait for the next
        // ManualUpdate to get a camera-relative state.
        if (visible)
        {
            RefreshDynamicVisibility(UnityHelpersShared.Camera3d.orthographic);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    bool RefreshDynamicVisibility(bool orthographic)
    {
        // In orthographic view the subclass check is skipped and the pin counts as visible.
        bool isVisible = orthographic || IsDynamicVisible(VRManagerShared.Active, RuntimePropertiesShared.Instance.CaveSystem.Value);
        isVisibleFlags.Set(VISIBLE_DYNAMIC, isVisible);
        return isVisible;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ManualUpdate(SceneBuilder builder, float? orthoSize)
    {
        if (!isVisibleFlags.Get(VISIBLE_REGULAR))
        {
            return;
        }

        bool orthographic = orthoSize != null;
        bool orthographicStateChanged = lastCameraTypeOrthographic != orthographic;
        
        bool dynamicVisible = RefreshDynamicVisibility(orthographic);

        if (orthographic)
        {
            if (builder != null && builder.Clipping && builder.IsMapClipping)
            {
                var level = builder.MapClippingLevel;
                var position = cachedTransform.position.y;
                // A pin is on the map only within 6 units of the clipping level. For example,
                // level 10 shows pins whose y is strictly between 4 and 16.
                bool visibleOnMap = level - 6f < position && position < level + 6f;
                if (lastVisibleOnMap != visibleOnMap || orthographicStateChanged)
                {
                    // A running flip is cancelled before a new one starts, so two coroutines never
                    // fight over the rotation and the map flag.
                    if (coroutine != null)
                    {
                        DelayedCallHost.CancelCoroutine(coroutine);
                        coroutine = null;
                    }

                    coroutine = DelayedCallHost.RunCoroutine(AnimateOrthoAppearance(visibleOnMap));
                }
                lastVisibleOnMap = visibleOnMap;
            }
            else if (!lastVisibleOnMap)
            {
                if (coroutine != null)
                {
                    DelayedCallHost.CancelCoroutine(coroutine);
                    coroutine = null;
                }

                coroutine = DelayedCallHost.RunCoroutine(AnimateOrthoAppearance(true));
                lastVisibleOnMap = true;
            }
        }
        else
        {
            // Perspective view forces the map flag on and clears lastVisibleOnMap, so the next
            // switch to orthographic plays the appear animation again.
            isVisibleFlags.Set(VISIBLE_MAP, true);
            lastVisibleOnMap = false;
            if (dynamicVisible)
            {
                RotateIssueToCamera(cachedTransform, cameraTransform, caveOrVr);
            }
        }

        // On a camera-type switch, scale resets to one for that frame. After that, orthographic
        // scale follows orthoSize only while the map flag is on.
        if (orthographicStateChanged)
        {
            scaleTransform.localScale = Vector3.one;
        }
        else if (orthographic && isVisibleFlags.Get(VISIBLE_MAP))
        {
            scaleTransform.localScale = OrthoSizeToScaleMult * orthoSize.Value * Vector3.one;
        }

        lastCameraTypeOrthographic = orthographic;
    }

    /// <summary>
    /// To appear, the pin snaps to the hidden rotation, waits 200 ms, sets the map flag on and
    /// rotates to visible over 0.2 s. To disappear, it rotates first and clears the map flag only
    /// at the end, so the pin stays shown during the flip.
    /// </summary>
    IEnumerator AnimateOrthoAppearance(bool appear)
    {
        if (cachedTransform == null)
        {
            yield break;
        }

        if (appear)
        {
            cachedTransform.rotation = HiddenRotation;
            yield return WaitFor200ms;
        }

        if (appear)
        {
            isVisibleFlags.Set(VISIBLE_MAP, true);
        }

        Quaternion fromRotation;
        Quaternion toRotation;
        if (appear)
        {
            fromRotation = HiddenRotation;
            toRotation = VisibleRotation;
        }
        else
        {
            fromRotation = VisibleRotation;
            toRotation = HiddenRotation;
        }

        const float duration = .2f;
        var timeLeft = duration;
        while (timeLeft > 0f)
        {
            // The lerp factor rises toward 1 as time runs out; for example, with 0.05 s left it is
            // 1 - 0.05 / 0.2 = 0.75.
            cachedTransform.rotation = Quaternion.Lerp(fromRotation, toRotation, 1f - (timeLeft / duration));
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        // The loop can exit before the factor reaches 1, so this lands exactly on the target.
        cachedTransform.rotation = toRotation;

        if (!appear)
        {
            isVisibleFlags.Set(VISIBLE_MAP, false);
        }

        coroutine = null;
    }


    public static void RotateIssueToCamera(Transform issueTransform)
    {
        Transform cameraTransform = UnityHelpersShared.CameraTransform;
        if (cameraTransform != null)
        {
            RotateIssueToCamera(issueTransform, cameraTransform, RuntimePropertiesShared.Instance.CaveOrVr.Value);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void RotateIssueToCamera(Transform issueTransform, Transform cameraTransform, bool caveOrVr)
    {
        // In CAVE or VR the pin looks at the camera position. Otherwise it builds a rotation from
        // the camera's Euler angles with 180 added to x and z, giving every pin the same
        // orientation whatever its position.
        if (caveOrVr)
        {
            issueTransform.LookAt(cameraTransform);
        }
        else
        {
            var eulerAngles = cameraTransform.rotation.eulerAngles;
            Quaternion curRotation = Quaternion.Euler(eulerAngles.x + 180, eulerAngles.y, eulerAngles.z + 180);
            issueTransform.rotation = curRotation;
        }
    }

    protected static void SetOutlineVisible(Renderer renderer, bool isVisible, ref Material originalSharedMaterial)
    {
        // originalSharedMaterial also serves as the state: non-null means the outline is on, so
        // repeating the current value does nothing.
        bool existingIsVisible = originalSharedMaterial != null;
        if (isVisible == existingIsVisible)
        {
            return;
        }

        if (isVisible)
        {
            originalSharedMaterial = renderer.sharedMaterial;
            // Reading renderer.material creates a per-renderer instance, so the keyword affects
            // only this pin. Turning the outline off restores the saved shared material and
            // destroys that instance.
            renderer.material.EnableKeyword("OUTLINE_ENABLED");
        }
        else
        {
            var newEffectedMaterial = renderer.material;
            renderer.sharedMaterial = originalSharedMaterial;
            originalSharedMaterial = null;
            Destroy(newEffectedMaterial);
        }
    }

    static readonly WaitForSeconds WaitFor200ms = new WaitForSeconds(.2f);
    static readonly Quaternion VisibleRotation = Quaternion.LookRotation(Vector3.up, Vector3.back);
    static readonly Quaternion HiddenRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected abstract bool IsDynamicVisible(bool isVR, bool isCave);
}
