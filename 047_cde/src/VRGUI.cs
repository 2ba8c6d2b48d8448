// Written from its callers (ViewerVRGUI, VRManager, VR_UI5Transform, Clicks3D, Clicks3DHelper,
// RulerWindow, UIRaycaster, CollaborationManager, OpenXRControllerInput): the GUI drawn on a plane in
// front of the VR user. It is shown or hidden by the user (ToggleGui), by a second click on an object
// (ShowGuiIfItsHidden) and by the ruler, which hides it while it measures; IsGUIVisible is what the
// 3D clicks ask before they go to the scene.
using System;
using UnityEngine;

public class VRGUI : MonoBehaviour
{
    public static VRGUI Instance { get; private set; }

    /// <summary>The GUI takes the mouse too (ViewerVRGUI hides the system cursor then).</summary>
    public bool acceptMouse = true;

    /// <summary>The plane the GUI is drawn on; placed in front of the camera when the GUI is shown.</summary>
    public Transform guiRenderPlaneTransform;

    /// <summary>Distance of the GUI plane in front of the camera, in metres.</summary>
    public float distance = 1.5f;

    private bool shownByUser;
    private bool hiddenByRuler;
    private float? repositionAt;

    /// <summary>Raised with the new visibility whenever IsGUIVisible changes.</summary>
    public event Action<bool> OnVRGUIVisibilityChanged;

    public static bool IsGUIVisible() => Instance != null && Instance.IsVisible;

    private bool IsVisible => isActiveAndEnabled && shownByUser && !hiddenByRuler;

    public virtual void Start()
    {
        Instance = this;
    }

    /// <summary>Draws the GUI on the plane; the app's GUI class says what is drawn.</summary>
    public virtual void OnVRGUI()
    {
    }

    private void OnGUI()
    {
        if (IsVisible)
            OnVRGUI();
    }

    private void Update()
    {
        if (repositionAt.HasValue && Time.time >= repositionAt.Value)
        {
            repositionAt = null;
            PlaceInFrontOfCamera();
        }
    }

    public void ToggleGui() => SetShown(!shownByUser, true);

    /// <summary>
    /// Shows the GUI if the user had hidden it; with refreshPosition it is placed in front of the
    /// camera again, otherwise it comes back where it was.
    /// </summary>
    public void ShowGuiIfItsHidden(bool refreshPosition = true)
    {
        if (!shownByUser)
            SetShown(true, refreshPosition);
    }

    /// <summary>Places the GUI in front of the camera after the given seconds (the head has settled).</summary>
    public void RefreshGUIPositionIn(float seconds)
    {
        repositionAt = Time.time + seconds;
    }

    public void HideGUIFromRuler() => ChangeVisibility(() => hiddenByRuler = true);

    public void ShowGUIFromRuler() => ChangeVisibility(() => hiddenByRuler = false);

    /// <summary>
    /// The GUI cursor in the world: the mouse position on the screen taken to the same place on the
    /// GUI plane (the plane's scale is its size).
    /// </summary>
    public Vector3 GetCursorPosition()
    {
        if (guiRenderPlaneTransform == null)
            return Vector3.zero;
        var u = Screen.width > 0 ? Input.mousePosition.x / Screen.width - 0.5f : 0f;
        var v = Screen.height > 0 ? Input.mousePosition.y / Screen.height - 0.5f : 0f;
        var scale = guiRenderPlaneTransform.lossyScale;
        return guiRenderPlaneTransform.position
            + guiRenderPlaneTransform.right * (u * scale.x)
            + guiRenderPlaneTransform.up * (v * scale.y);
    }

    private void SetShown(bool shown, bool refreshPosition)
    {
        ChangeVisibility(() => shownByUser = shown);
        if (shown && refreshPosition)
            PlaceInFrontOfCamera();
    }

    private void ChangeVisibility(Action change)
    {
        var was = IsVisible;
        change();
        if (was != IsVisible)
            OnVRGUIVisibilityChanged?.Invoke(IsVisible);
    }

    private void PlaceInFrontOfCamera()
    {
        var camera = Camera.main;
        if (guiRenderPlaneTransform == null || camera == null)
            return;
        var head = camera.transform;
        guiRenderPlaneTransform.position = head.position + head.forward * distance;
        guiRenderPlaneTransform.rotation = Quaternion.LookRotation(head.forward, Vector3.up);
    }
}
