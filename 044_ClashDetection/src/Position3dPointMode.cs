/*
 * Lets the user place one point in the 3D view and returns its position through a callback. The
 * point is shown as a spawned RotationPoint sphere. Show stores the callbacks, switches the
 * feature controller to this screen state, shows the canvas, registers with Clicks3D, then spawns
 * the point. While the canvas is visible, Update runs a press, drag and release cycle: a press on
 * the point's collider starts a drag, which turns off navigation, and each held frame re-raycasts
 * the scene and snaps the point onto the hit triangle. Done and Cancel ask the controller to
 * revert the state, then invoke their callback. Hiding and destroying the point happen in
 * ProcessStateChanging once the state moves away from this screen.
 */
using application.logic;
using aux;
using RulerSystem;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Position3dPointMode : MonoBehaviour, IClicks3DConnection
{
    [SerializeField] private Canvas canvas;
    [SerializeField] private Text text;
    [SerializeField] private Button doneButton;
    [SerializeField] private Button cancelButton;

    [SerializeField] private UIRulerXYZ caption;

    [SerializeField] private RotationPoint pointPrefab;

    /// <summary>
    /// ProcessStateChanging compares every incoming state against this value to decide whether the
    /// mode should be open.
    /// </summary>
    private ScreensEnum thisState = ScreensEnum.POSITION_3D_POINT;
    private bool isVisible;
    private Action<Vector3> pointChosen;
    private Action onCancel;
    private RotationPoint currentPoint;
    /// <summary>
    /// Backing field only; assign through the dragging property so camera navigation stays in step
    /// with it.
    /// </summary>
    private bool _dragging;

    private void SetVisible(bool value)
    {
        isVisible = value;
        canvas.enabled = value;

        // Besides showing the canvas, it hides the top toolbar, and it routes Clicks3D input here
        // only while visible, so HandleSecondClick fires only during positioning.
        SuperTopToolbar.Instance.forceHideByPositionPointIn3D = value;

        if (value)
            Clicks3D.Instance.ConnectHandler(this);
        else
            Clicks3D.Instance.DisconnectHandler(this);
    }

    private SceneBuilder builder =>
        SceneBuilder.Instance;

    private bool dragging
    {
        get => _dragging;
        set
        {
            _dragging = value;
            // Navigation is off for as long as a drag lasts, so the mouse motion that moves the
            // point does not also move the camera; clearing dragging turns it back on.
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !value;
        }
    }

    private void Awake()
    {
        doneButton.onClick.AddListener(HandleDone);
        cancelButton.onClick.AddListener(HandleCancel);
        // Kept for the component's lifetime so the mode can close itself whenever another screen
        // takes over the feature state.
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
    }

    public void Show(Vector3? rotationPoint, Action<Vector3> pointChosen, Action onCancel)
    {
        text.text = string.Format(UserText.PlacePointToRotateAround,
            "<size=15><color=yellow>", "</color></size>",
            "<size=15><color=yellow>", "</color></size>");

        this.pointChosen = pointChosen;
        this.onCancel = onCancel;
        // The state must be set before SetVisible(true), while isVisible is still false.
        SetThisState();
        SetVisible(true);

        // Each Show creates a fresh point; the previous one is destroyed in ProcessStateChanging
        // when the state is left.
        InstantiatePointObject(rotationPoint);
    }

    public bool IsDragging()
    {
        return isVisible && dragging;
    }

    private void Update()
    {
        if (!isVisible)
            return;

        // A press starts a drag only when no UI element is hovered and the ray hits the point's
        // collider; other presses are left to normal navigation.
        if (!dragging && Input.GetMouseButtonDown(0) && !UIHelper.IsAnyElementHovered)
            SelectControlUnderMouse();

        if (dragging && Input.GetMouseButton(0))
            Drag();

        if (dragging && Input.GetMouseButtonUp(0))
            FinishDrag();
    }

    private void SelectControlUnderMouse()
    {
        if (RaycastOnControlObject(UnityHelpersShared.Camera3dMousePosition) != null)
            dragging = true;
    }

    private void Drag()
    {
        PositionPointByScreenPos(UnityHelpersShared.Camera3dMousePosition);
    }

    private GameObject RaycastOnControlObject(Vector3 screenPos)
    {
        if (UnityHelpersShared.Camera3d == null)
            return null;

        // The mask 1 << layerRulerS limits the ray to that single layer, which
        // InstantiatePointObject puts the point's collider on.
        if (Physics.Raycast(UnityHelpersShared.Camera3d.ScreenPointToRay(screenPos), out var hit, UnityHelpersShared.Camera3d.farClipPlane,
            1 << Clicks3DHelperShared.layerRulerS))
            return hit.collider.gameObject;

        return null;
    }

    private void PositionPointByScreenPos(Vector3 screenPos)
    {
        // Shared by dragging and by second clicks.
        if (UnityHelpersShared.Camera3d == null || builder == null)
            return;

        var hitInfo = default(RaycastHit);
        Vector3 vert0 = default, vert1 = default, vert2 = default;
        // If the ray hits no triangle the point stays where it was, though DisableScreenshot is
        // still called.
        if (Clicks3DHelperShared.RaycastOnTriangle(UnityHelpersShared.Camera3d.ScreenPointToRay(screenPos),
            Clicks3DHelperShared.maskOnlyScene, SettingsServiceBase.ignoreTransparentOnClick, out hitInfo,
            out vert0, out vert1, out vert2))
        {
            var newPos = default(Vector3);
            var isSnapped = false;
            // isSnapped decides the colour below: green when snapped, yellow otherwise.
            SnappingTo3DHelper.SnapToTriangle(hitInfo.point, hitInfo.distance, vert0, vert1, vert2, out newPos, out isSnapped);
            currentPoint.transform.position = newPos;
            ColorPoint(isSnapped);
            RefreshText();
        }

        DisableScreenshot.Call();
    }

    private void RefreshText()
    {
        if (currentPoint != null)
        {
            GetDisplayDelta(out var delta3XStr, out var delta3YStr, out var delta3ZStr);
            caption.SetXYZ(delta3XStr, delta3YStr, delta3ZStr);
        }
    }

    private void GetDisplayDelta(out string x, out string y, out string z)
    {
        var deltaAsVector = CalculateValue();
        // The caption shows world coordinates converted to Navis axes, not the Unity viewer
        // position.
        deltaAsVector = vim.Vector3d.ConvertToNavis(deltaAsVector);

        x = UnitsConverter.FormatLengthToString(deltaAsVector.x, true);
        y = UnitsConverter.FormatLengthToString(deltaAsVector.y, true);
        z = UnitsConverter.FormatLengthToString(deltaAsVector.z, true);
    }

    private vim.Vector3d CalculateValue()
    {
        var viewPos = currentPoint.transform.position.ToVimVector3d();
        // Falls back to the raw viewer position when the scene builder, project or bind3D is null.
        return SceneBuilder.Instance?.project?.bind3D?.ConvertViewerToWorld(viewPos) ?? viewPos;
    }

    private void FinishDrag()
    {
        dragging = false;
        DisableScreenshot.Call();
    }

    private void InstantiatePointObject(Vector3? rotationPoint)
    {
        currentPoint = Instantiate(pointPrefab);
        currentPoint.mcollider.gameObject.layer = Clicks3DHelperShared.layerRulerS;
        // Queue 3005 sits after Unity's default transparent queue (3000), so both spheres draw
        // after standard transparent materials.
        currentPoint.meshRenderer.material.renderQueue = 3005;
        currentPoint.meshRendererInner.material.renderQueue = 3005;
        ColorPoint(false);

        if (rotationPoint.HasValue)
        {
            currentPoint.transform.position = rotationPoint.Value;
        }
        else
        {
            var camTransform = UnityHelpersShared.CameraTransform;
            var cameraRay = UnityHelpersShared.GetCameraForwardRay().Value;
            // Despite its name, this is a distance in world units used as a cap below.
            var direction = 14.0f;
            Vector3 distV;
            var hit = default(Vector3);

            // Example: a scene hit 30 units ahead places the point 14 units along the ray; a hit
            // 10 units ahead places it at 5 (halfway); no hit places it 14 units along the
            // camera's forward.
            if (UnityHelpersShared.Raycast(cameraRay, out hit, UnityHelpersShared.Camera3d.farClipPlane,
                Clicks3DHelperShared.maskOnlyScene, SettingsServiceBase.ignoreTransparentOnClick, false))
            {
                distV = (hit - camTransform.position);
                if (distV.magnitude > direction)
                {
                    distV = direction * distV.normalized;
                }
                else
                {
                    distV *= 0.5f;
                }
            }
            else
            {
                distV = direction * camTransform.forward;
            }

            currentPoint.transform.position = camTransform.position + distV;
        }

        RefreshText();
    }

    private void ColorPoint(bool snapped)
    {
        currentPoint.meshRenderer.material.color = snapped ? currentPoint.greenOuter : currentPoint.yellowOuter;
        currentPoint.meshRendererInner.material.color = snapped ? currentPoint.greenInner : currentPoint.yellowInner;
    }

    private void HandleCancel()
    {
        RevertState();
        onCancel?.Invoke();
    }

    private void HandleDone()
    {
        // Read before RevertState, which can lead ProcessStateChanging to destroy the point.
        var resultPoint = currentPoint.transform.position;
        RevertState();
        pointChosen?.Invoke(resultPoint);
    }

    private void SetThisState()
    {
        var featureController = FeaturesController.Instance;
        // Unsubscribing around the assignment keeps ProcessStateChanging from seeing this change.
        // Otherwise it would find the mode not yet visible and revert the state.
        featureController.CurrentStateChanged -= ProcessStateChanging;
        featureController.CurrentState = thisState;
        featureController.CurrentStateChanged += ProcessStateChanging;
    }

    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes open over the mode, so switching to them leaves it as it is.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

        var shouldBeOpen = to == thisState;
        if (isVisible != shouldBeOpen)
        {
            if (shouldBeOpen)
            {
                // Entering this state by any route other than Show is refused: an error is logged
                // and the state reverted.
                Debug.LogError("state call unsupported");
                FeaturesController.Instance.RevertState(true);
            }
            else
            {
                // Leaving the state hides the canvas, turns navigation back on and destroys the
                // point; neither callback runs from here.
                SetVisible(false);
                dragging = false;
                Destroy(currentPoint.gameObject);
            }
        }
    }

    private void RevertState()
    {
        FeaturesController.Instance.RevertState(true);
    }

    #region fromIClick3DConnection

    bool IClicks3DConnection.Allows3DTooltip()
    {
        return false;
    }

    bool IClicks3DConnection.AllowsTeleport()
    {
        // Unlike the preview handler, teleporting stays allowed while the point is being placed.
        return true;
    }

    void IClicks3DConnection.HandleClick(Vector2 positionUI)
    {
    }

    void IClicks3DConnection.HandleSecondClick(Vector2 positionUI)
    {
        // UI coordinates are converted to camera screen coordinates before the ray is cast, so a
        // second click moves the point to that spot.
        var point = UnityHelpersShared.AdoptUIToCamera(positionUI);
        PositionPointByScreenPos(point);
    }

    void IClicks3DConnection.HandleContextMenu(Vector2 positionUI)
    {
    }

    void IClicks3DConnection.HandleClickVR(Ray ray)
    {
    }

    public void HandleHoverVR(Ray ray)
    {
    }

    void IClicks3DConnection.HandleSecondClickVR(Ray ray)
    {
    }

    #endregion
}
