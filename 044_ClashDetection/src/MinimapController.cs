/*
 * Switches the main camera between the normal 3D view and an orthographic, slightly tilted
 * top-down map while the feature state is MAP_SCREEN, and handles panning, zooming, clicking and
 * double-click repositioning inside that map. Entering the map state runs LogicStateChanged into
 * SwitchCameraTo2D, which saves the camera transforms and far plane, creates a MapModel, disables
 * the other controls and sets the clipping cut. Leaving runs SwitchCameraTo3D, which restores
 * those values and clears Model, so a non-null Model marks the map as active. LateUpdate polls
 * pointer input each frame in map state and stores this frame's touches for comparison on the next
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ui5;
using ui7;
using UnityEngine;
using aux;
using application.logic;
using System.Text.Json.Nodes;
using input2;
using input = UnityEngine.Input;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public class MinimapController : MonoBehaviour, IToggleConsumer
{
    public static MinimapController Instance => Singleton<MinimapController>.Instance;
    [SerializeField]
    private Transform InteractiveCamera;
    [SerializeField]
    private Transform headCamera;
    [SerializeField]
    private Camera MainCamera;
    [SerializeField]
    private List<MonoBehaviour> controlsToSwitch;
    [SerializeField]
    private AdvancedCamera advancedCamera;

    private BottomToolbar.Connection bottomToolbarConnection;
    private int minimapLayer;

    private float dragThresholdSqr = 60f;
    /// <summary>
    /// Squared screen distance, so the second click of a double click must land within 40 units of
    /// the first.
    /// </summary>
    private float doubleClickThresholdDistanceSqr = 1600;
    private float doubleClickInterval = 0.35f;
    private Vector3 doubleClickOrigin = Vector3.zero;
    private float firstClickTime = 0f;

    /// <summary>
    /// Tilt in degrees applied to the X and Z rotation of the interactive camera in map mode;
    /// sinIso is derived from it in Start.
    /// </summary>
    private float isometricAngle = 5;
    private float Camera2dHeight = 800f;
    private float heightFar = 2000f;
    /// <summary>
    /// Set in SwitchCameraTo2D from element [1,1] of the interactive camera's local-to-world
    /// matrix, the Y component of its up axis; divides vertical distances to turn them into
    /// distances along the tilted view ray.
    /// </summary>
    private float yCos = 1;
    private float sinIso;

    private float mouseWheelSensitivity = 4;
    private float ORTOSIZE_MIN = 10;
    [SerializeField]
    private float delta = 0.02f;

    private float lastLocalCameraHeight;
    private float lastIntercativeCameraHeight;
    private Quaternion lastCameraRotation;
    private Quaternion lastInteractiveCameraRotation;
    private float lastCameraFar;

    private float _zoomFar;
    private float ZoomSensitivity = 5f;

    private int dragButton = 1;

    private bool returnedByReposition;

    /// <summary>
    /// Clamped at zero; orthographic size grows quadratically, e.g. level 7 gives 10 + 2·49 = 108
    /// and level 0 gives the minimum of 10. The far plane is only recalculated while the map screen
    /// is current.
    /// </summary>
    public float ZoomFarLevel
    {
        get => _zoomFar;
        set
        {
            _zoomFar = Mathf.Max(0, value);
            MainCamera.orthographicSize = ORTOSIZE_MIN + 2f * _zoomFar * _zoomFar;
            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
            {
                RecalculateFarClipPlane();
                DisableScreenshot.Call();
            }
        }
    }
    private SceneBuilder builder => SceneBuilder.Instance;

    private MapModel _model;

    MapGrid grid;

    /// <summary>
    /// Sum of the interactive camera's world Y and the head camera's local Y saved on entering the
    /// map; used as the default cut height.
    /// </summary>
    public float LastCameraHeight()
    {
        return lastIntercativeCameraHeight + lastLocalCameraHeight;
    }

    public Quaternion LastInteractiveCameraRotation => lastInteractiveCameraRotation;

    public float IsometricAngle => isometricAngle;

    /// <summary>
    /// Assigning the same model does nothing; otherwise the old model is disposed before the
    /// handlers are attached to the new one, and the value is pushed to the map view if it exists.
    /// </summary>
    MapModel Model
    {
        get => _model;
        set
        {
            if (_model == value)
            {
                return;
            }
            _model?.Dispose();
            _model = value;
            if (_model != null)
            {
                // Changing the selected level animates the cut to that level's elevation.
                _model.SelectedLevel.OnChanged += (selectedLevel) =>
                {
                    SetClippingLevel(LevelElevation(selectedLevel), true);
                };
                // Toggling the eye offset reapplies the selected level's cut so the offset is
                // added or removed.
                _model.IsEyeOffsetEnabled.OnChanged += (isEyeOffsetEnabled) =>
                {
                    if (_model.SelectedLevel.Value != null)
                    {
                        SetClippingLevel(LevelElevation(_model.SelectedLevel.Value), true);
                    }
                };
                // The grid is built 0.1 above the current cut so it is drawn just over the clipped
                // geometry.
                _model.IsGridEnabled.OnChanged += (isGridEnabled) =>
                {
                    if (isGridEnabled)
                    {
                        grid.Create(SceneBuilder.Instance.MapClippingLevel + 0.1f);
                    }
                    else
                    {
                        grid.Clear();
                    }
                    DisableScreenshot.Call();
                };
            }
            if (MapScreen.IsViewInstantiated)
            {
                MapScreen.Instance.Model.Value = _model;
            }
        }
    }

    /// <summary>
    /// The toolbar layout is built once here; it is connected when the map opens and disconnected
    /// when it closes.
    /// </summary>
    private void Awake()
    {
        grid = Singleton<MapGrid>.Instance;
        var view3D = new BottomToolbar.ViewBlock3D
        {
            visible = true,
            showIssueBubblesToggle3D = true,
            showGridsIn3D = false,
            walkVisible = false,
            gyroscopeVisible = false,
            viewpointVisible = false,
            cameraButtonsVisible = false,
            toggle3dSheet = true,
            toggleSection = true,
            lastAppearanceVisible = true,
            homeVisible = false,
            undoRedoVisible = false
        };
        view3D.SetSceneButtonsVisible();
        bottomToolbarConnection = new BottomToolbar.Connection
        {
            visible = true,
            view3D = view3D
        };
    }

    void Start()
    {
        // Stored as a bit mask, not a layer index, so it can be ORed into and masked out of the
        // culling mask.
        minimapLayer = 1 << LayerMask.NameToLayer("minimap");
        ZoomFarLevel = 7f;

        // Degrees to radians; for 5 degrees sinIso is about 0.087.
        sinIso = Mathf.Sin(isometricAngle * Mathf.PI / 180f);

        SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        Events.Subscribe<MouseWheel>(OnMouseWheel);
        // Subscribes now if the map view exists, otherwise waits until it is instantiated.
        if (MapScreen.IsViewInstantiated)
        {
            SubscribeToMapView();
        }
        else
        {
            Singleton<MapScreen>.OnInstantiated += SubscribeToMapView;
        }

        Singleton<FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
        Singleton<FeaturesController>.Instance.CurrentStateChanged += LogicStateChanged;

        // Registers this object as an input consumer; see Consume and Fill below.
        LSingleton<Input2>.Instance.RegisterMainLogic(this);

    }

    private void SubscribeToMapView()
    {
        MapScreen.Instance.OnCloseWasClicked += HandleCloseMap;
        MapScreen.Instance.OnZooomInWasClicked += OnZoomIn;
        MapScreen.Instance.OnZoomOutWasClicked += OnZoomOut;
        MapScreen.Instance.mode2d.clickCallback += Mode2d_clickCallback;
        MapScreen.Instance.mode3d.clickCallback += Mode3d_clickCallback;
        MapScreen.Instance.modeMarkup.clickCallback += ModeMarkup_clickCallback;

        // The map view's hotkeys become the triggers used by Consume and Fill.
        triggers.AddRange(MapScreen.Instance.Hotkeys);
        MapScreen.Instance.Model.Value = Model;
    }

    private void ModeMarkup_clickCallback()
    {
        MarkersHelper.OpenSelectedIssueMarkup();
    }

    /// <summary>
    /// Opens the selected issue in 3D with the selected clash; with no issue selected it falls back
    /// to opening the markup.
    /// </summary>
    private void Mode3d_clickCallback()
    {
        MarkerComponent issue = IssueTrackerScreen.markersList.selectedIssue;
        if (issue != null)
        {
            MarkersHelper.OpenIn3D(issue, IssueTrackerScreen.markersList.selectedClashId);
            return;
        }

        MarkersHelper.OpenSelectedIssueMarkup();
    }

    private void Mode2d_clickCallback()
    {
        MarkerComponent issue = IssueTrackerScreen.markersList.selectedIssue;
        if (issue != null)
        {
            MarkersHelper.OpenMarkerSheet(issue, IssueTrackerScreen.markersList.selectedClashId, true);
            return;
        }
        MarkersHelper.OpenSelectedIssueMarkup();
    }

    /// <summary>
    /// After a scene loads, moved scene links and changed DB scenes request a grid update.
    /// </summary>
    private void HandleSceneLoaded()
    {
        SceneLoader.Instance.SceneLinksMoved += grid.FireUpdateRequest;
        Scene.vimRoot.DBScenesManager.OnWasChanged += grid.FireUpdateRequest;
    }

    /// <summary>
    /// Reverting the state only from MAP_SCREEN leads LogicStateChanged to restore the 3D view.
    /// </summary>
    private void HandleCloseMap()
    {
        if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
        {
            Singleton<FeaturesController>.Instance.RevertState();
        }
    }

    private MarkerComponent currentIssue = null;
    private bool issue2DEnabled = false;

    /// <summary>
    /// Any running clipping animation is stopped first so two coroutines never write the cut at
    /// once. In the animated path the camera jumps to the target height at once while the cut eases
    /// toward it; the grid height is set even without a builder.
    /// </summary>
    private void SetClippingLevel(float height, bool animate)
    {
        DisableScreenshot.Call();
        if (routine != null)
        {
            StopCoroutine(routine);
        }
        if (builder != null)
        {
            if (animate)
            {
                routine = AnimateClipping(builder.MapClippingLevel, height);
                StartCoroutine(routine);
                UpdateCameraPositionByHeight(height);
            }
            else
            {
                builder.SetMapClipping(height);
                UpdateCameraPositionByHeight(height);
            }
        }
        grid.SetHeight(height + 0.1f);
    }

    private IEnumerator routine = null;
    /// <summary>
    /// Linear 0.4-second interpolation; from 0 to 4, the first frame writes 0 and after 0.1 s it
    /// writes 1. The loop exits before the factor reaches 1, so the final call writes the exact
    /// target.
    /// </summary>
    private IEnumerator AnimateClipping(float from, float to)
    {
        float time = 0.4f;
        float timeLeft = time;
        while (timeLeft > 0f)
        {
            builder?.SetMapClipping(Mathf.Lerp(from, to, 1f - (timeLeft / time)));
            timeLeft -= Time.deltaTime;
            yield return null;
        }
        builder?.SetMapClipping(to);
    }

    private void UpdateCameraPositionByHeight(float height)
    {
        InteractiveCamera.position = GetCameraPositionByHeight(height);
    }

    /// <summary>
    /// Moves the interactive camera backward along the head camera's view ray by the vertical gap
    /// to height + Camera2dHeight divided by yCos; e.g. a cut at 10 aims for a camera Y of 810.
    /// </summary>
    Vector3 GetCameraPositionByHeight(float height)
    {
        var delta = (height + Camera2dHeight - InteractiveCamera.position.y) / yCos;
        return InteractiveCamera.position - delta * HeadCamera.forward;
    }

    /// <summary>
    /// Only entering the map is checked: it is allowed from a message box and refused, with a
    /// logged error, when there is no SceneBuilder.
    /// </summary>
    bool IsLogicStateChangeValid(ScreensEnum from, ScreensEnum to)
    {
        if (to != ScreensEnum.MAP_SCREEN)
        {
            return true;
        }
        if (from == ScreensEnum.MEASSAGE_BOX)
        {
            return true;
        }
        if (SceneBuilder.Instance == null)
        {
            Debug.LogError($"cant open minimap: SceneBuilder.Instance == null");
            return false;
        }
        return true;
    }

    void LogicStateChanged(ScreensEnum from, ScreensEnum to)
    {
        // Modal and message boxes leave the map set up underneath them.
        if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }
        if (to == ScreensEnum.MAP_SCREEN)
        {
            // The cut uses the issue's Y position when the issue has one; otherwise null makes
            // SwitchCameraTo2D use the saved eye height.
            float? height = null;
            if (currentIssue != null)
            {
                if (currentIssue.issuePos != null)
                {
                    height = currentIssue.issuePos.Value.y;
                }
            }
          
            SwitchCameraTo2D(height);
            var map = MapScreen.Instance;
            map.issueModesToolbar.SetActive(currentIssue != null);
            map.mode2d.SetInteractable(issue2DEnabled);
            BottomToolbar_ui7.Instance.ConnectHandler(bottomToolbarConnection);
        }
        else
        {
            // A minimized map is not switched back to 3D here.
            if (MapScreen.IsViewInstantiated && !MapScreen.Instance.IsMinimized)
            {
                SwitchCameraTo3D();
                currentIssue = null;
                BottomToolbar_ui7.Instance.DisconnectHandler(bottomToolbarConnection);
            }
        }
    }

    /// <summary>
    /// A non-null Model means the map is already open, so a repeated call is ignored. The current
    /// transforms must be saved before they are overwritten below.
    /// </summary>
    void SwitchCameraTo2D(float? customCutHeight = null)
    {
        if (Model != null)
        {
            return;
        }
        LSingleton<FlyCameraShared>.Instance.StopCameraFlyRoutine();
        Model = new MapModel();
        if (Model.IsGridEnabled.Value)
        {
            grid.Create(0);
        }

        MainCamera.cullingMask |= minimapLayer;

        SwitchControls(false);

        MainCamera.orthographic = true;
        var position = InteractiveCamera.position;
        lastIntercativeCameraHeight = position.y;
        lastInteractiveCameraRotation = InteractiveCamera.rotation;

        lastLocalCameraHeight = headCamera.localPosition.y;
        lastCameraRotation = HeadCamera.localRotation;

        InteractiveCamera.rotation = Quaternion.Euler(new Vector3(-isometricAngle, 180f, -isometricAngle));
        HeadCamera.localRotation = Quaternion.Euler(new Vector3(90f, 0f, 0f));
        HeadCamera.localPosition = Vector3.zero;

        lastCameraFar = MainCamera.farClipPlane;

        // The head camera now looks down, so forward.y is negative, delta is negative, and the
        // camera rises by exactly Camera2dHeight in Y.
        var forward = HeadCamera.forward;
        float delta = Camera2dHeight / forward.y;
        position = position + delta * forward;
        InteractiveCamera.position = position;

        // The entry cut gets no eye offset because the height already comes from the camera or the
        // issue.
        var levelElevation = customCutHeight ?? LastCameraHeight();
        Model.CurrentLevel.elevation = levelElevation;
        SetClippingLevel(AdoptElevation(levelElevation, false), false);

        MainCamera.clearFlags = CameraClearFlags.SolidColor;
        MainCamera.backgroundColor = Color.white;

        // Read only after the tilted rotation is set, so yCos reflects the map orientation.
        yCos = this.InteractiveCamera.localToWorldMatrix[1, 1];
        RecalculateFarClipPlane();
        SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = true;

        MapScreen.Instance.IsMinimized = false;
    }

    /// <summary>
    /// Far distance is 2000 plus the extra depth the tilt adds across the view, divided by yCos;
    /// with size 108, sinIso 0.087 and a 16:9 screen that is about 2000 + 52.
    /// </summary>
    void RecalculateFarClipPlane()
    {
        float width = UnityHelpersShared.ui3ScreenWidth;
        float height = UnityHelpersShared.ui3ScreenHeight;
        var planeZ = heightFar + 2f * MainCamera.orthographicSize * sinIso * (1f + width / height);
        MainCamera.farClipPlane = planeZ / yCos;
    }

    /// <summary>
    /// The eye offset is applied to every level except the model's CurrentLevel, whose elevation
    /// came from the entry height.
    /// </summary>
    private float LevelElevation(LevelDef level)
    {
        bool applyEyeOffset = Model.CurrentLevel != level;
        return AdoptElevation(level.elevation, applyEyeOffset);
    }

    /// <summary>
    /// Example: elevation 3 with the offset enabled and a camera height of 1.7 gives 3 + 1.7 + 0.02
    /// = 4.72.
    /// </summary>
    private float AdoptElevation(float elevation, bool applyEyeOffset)
    {
        var eyeOffset = applyEyeOffset && Model.IsEyeOffsetEnabled.Value ? Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight : 0f;
        return elevation + eyeOffset + delta;
    }

    /// <summary>
    /// With no Model the map is not open and nothing is restored.
    /// </summary>
    void SwitchCameraTo3D()
    {
        if (Model == null)
        {
            return;
        }
        if (routine != null)
        {
            StopCoroutine(routine);
        }
        grid.Clear();
        // Clears only the minimap layer bits and keeps the rest of the culling mask.
        MainCamera.cullingMask = ~minimapLayer & MainCamera.cullingMask;

        headCamera.localPosition = new Vector3(0f, lastLocalCameraHeight, 0f);

        // Normally the saved camera height is restored. After a double-click reposition with a
        // selected level, the camera is placed so the eye ends at that level's cut, which is the
        // cut minus the head camera's local height.
        var height = !returnedByReposition || Model?.SelectedLevel.Value == null
            ? lastIntercativeCameraHeight
            : (LevelElevation(Model.SelectedLevel.Value) - lastLocalCameraHeight);
        // Projected from the screen centre while the camera is still orthographic and tilted, so
        // this must come before the rotation and projection are restored.
        InteractiveCamera.position = GetWorldPositionByHeightFrom2D(height, UnityHelpersShared.Width3d / 2f, UnityHelpersShared.Height3d / 2f);

        InteractiveCamera.rotation = lastInteractiveCameraRotation;
        headCamera.localRotation = lastCameraRotation;
        MainCamera.farClipPlane = lastCameraFar;
        MainCamera.orthographic = false;
        SwitchControls(true);
        if (MapScreen.IsViewInstantiated)
        {
            MapScreen.Instance.IsMinimized = true;
        }

        MainCamera.clearFlags = CameraClearFlags.Skybox;

        builder?.DisableMapClipping(false);

        if (returnedByReposition)
        {
            RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
        }
        returnedByReposition = false;
        SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = false;
        // Cleared last; this disposes the model and marks the map as closed.
        Model = null;
    }

    /// <summary>
    /// Ignored if the map is already open. The issue and the 2D flag are stored before the state
    /// change so LogicStateChanged finds them when it handles MAP_SCREEN.
    /// </summary>
    public void OpenOnIssue(MarkerComponent issue, bool issue2DEnabled)
    {
        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            currentIssue = issue;
            this.issue2DEnabled = issue2DEnabled;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
        }
    }

    /// <summary>
    /// Toggles every listed control and the advanced camera together, so map input and 3D
    /// navigation are never enabled at the same time.
    /// </summary>
    private void SwitchControls(bool enable)
    {
        foreach (var control in controlsToSwitch)
        {
            control.enabled = enable;
        }
        advancedCamera.SetEnabled(enable, this);
    }

    /// <summary>
    /// Gestures compare against last frame's touches, so the stored touches and the touch count are
    /// updated only after Drag and ZoomGesture run.
    /// </summary>
    private void LateUpdate()
    {
        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            return;
        }

        bool sameTouchCount = input.touchCount == lastTouchCount;
        Drag(sameTouchCount);
        ZoomGesture(sameTouchCount, lastTouch0, lastTouch1);
        Click();
        DoubleClick();

        if (input.touchCount > 0)
        {
            lastTouch0 = input.GetTouch(0);
        }
        else
        {
            lastTouch0 = null;
        }
        if (input.touchCount > 1)
        {
            lastTouch1 = input.GetTouch(1);
        }
        else
        {
            lastTouch1 = null;
        }
        lastTouchCount = input.touchCount;
        if (!dragging)
        {
            if (UIHelper.IsAnyElementFocusedOrHovered)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.arrow);
            }
            else
            {
                CursorManager.SetCursor(CursorManager.CURSOR.magnifyMinus);
            }
        }

        if (MapScreen.IsViewInstantiated)
        {
            MapScreen.Instance.Repaint3d(MainCamera);
        }
    }

    private bool IsAnyMouseButtonDown()
    {
        return input.GetMouseButtonDown(0) || input.GetMouseButtonDown(1) || input.GetMouseButtonDown(2);
    }

    /// <summary>
    /// A change in touch count ends a drag. The first pressed frame only starts dragging, movement
    /// is applied from the next frame, and a release ends it.
    /// </summary>
    void Drag(bool sameTouchCount)
    {
        if (!sameTouchCount)
        {
            dragging = false;
            return;
        }
        Vector2? currentDrag = UnityHelpersShared.GetTouchPos() ?? GetMousePressedPos();
        if (!dragging)
        {
            if (!UIHelper.IsAnyElementFocusedOrHovered && currentDrag != null)
            {
                dragging = true;
                CursorManager.SetCursor(CursorManager.CURSOR.dragHand);
            }
        }
        else if (currentDrag != null && lastDragPos != null)
        {
            // Screen offset is divided by the UI DPI scale before it is converted to world units.
            var offset = (currentDrag.Value - lastDragPos.Value) / RetinaSupport.uiDPIScale;
            DeltaDrag(offset);
        }
        else
        {
            dragging = false;
        }
        lastDragPos = currentDrag;
    }

    private Vector2? GetMousePressedPos()
    {
        if (input.GetMouseButton(dragButton) || input.GetMouseButton(0))
        {
            return (Vector2)UnityHelpersShared.ScreenMousePosition;
        }
        return null;
    }

    /// <summary>
    /// Moves the head camera opposite to the drag in its local X/Z plane, then slides it along its
    /// view ray so its world Y returns to its value before the move.
    /// </summary>
    void DeltaDrag(Vector2 offset)
    {
        var y = headCamera.position.y;
        var lp = headCamera.localPosition;
        headCamera.localPosition = (lp - Pixel2Unit() * new Vector3(offset.x, 0, offset.y));

        float delta = (headCamera.position.y - y) / yCos;
        headCamera.position += headCamera.forward * delta;
    }

    /// <summary>
    /// Wheel input is ignored outside the map or over UI; a positive delta times 4 lowers
    /// ZoomFarLevel, which zooms in.
    /// </summary>
    private void OnMouseWheel(MouseWheel ev)
    {
        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            return;
        }
        if (UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered)
        {
            return;
        }

        ZoomBy(UnityHelpersShared.Camera3dMousePosition, ev.delta * mouseWheelSensitivity);
    }

    private void OnZoomIn()
    {
        ZoomFarLevel -= 1f;
    }

    private void OnZoomOut()
    {
        ZoomFarLevel += 1f;
    }

    private Transform HeadCamera => UnityHelpersShared.CameraHead;

    /// <summary>
    /// Zooming starts on the frame the touch count becomes two; later frames zoom by the ratio of
    /// finger distances, e.g. fingers spreading by 10% give ZoomBy(..., 5 · 0.1 = 0.5). Any other
    /// touch count ends it.
    /// </summary>
    private void ZoomGesture(bool sameTouchCount, Touch? lastTouch0, Touch? lastTouch1)
    {
        int zoomTouchCount = 2;
        if (!zooming)
        {
            if (input.touchCount == zoomTouchCount && !sameTouchCount && !UIHelper.IsAnyElementFocusedOrHovered)
            {
                zooming = true;
            }
            return;
        }
        if (input.touchCount == zoomTouchCount)
        {
            var touch0 = input.GetTouch(0);
            var touch1 = input.GetTouch(1);
            float currentDist = Vector2.Distance(touch0.position, touch1.position);

            var lastTouch0Value = lastTouch0.Value;
            var lastTouch1Value = lastTouch1.Value;
            float lastDist = Vector2.Distance(lastTouch0Value.position, lastTouch1Value.position);

            var position = (touch0.position + touch1.position) * 0.5f;
            float mult = currentDist / lastDist;

            position = UnityHelpersShared.AdoptScreenToCamera(position);
            ZoomBy(position, ZoomSensitivity * (mult - 1f));
        }
        else
        {
            zooming = false;
        }
    }

    /// <summary>
    /// Keeps the world point under the cursor fixed. It finds that point at the old size, using the
    /// aspect-scaled width for X and the orthographic size for Z, then scales the head camera's
    /// distance to it by the size ratio. Halving the size moves a head at x 0 toward a point at 40,
    /// ending at 20.
    /// </summary>
    private void ZoomBy(Vector2 posOnCameraScreen, float deltaZoom)
    {
        float aspect = (float)UnityHelpersShared.Width3d / (float)UnityHelpersShared.Height3d;
        float spaceWidthLast = MainCamera.orthographicSize;
        float lastWidth = aspect * MainCamera.orthographicSize;
        ZoomFarLevel -= deltaZoom;
        float width = aspect * MainCamera.orthographicSize;

        var headCamPos = HeadCamera.localPosition;
        float no1New = headCamPos.x + 2 * lastWidth * (posOnCameraScreen.x - UnityHelpersShared.Width3d / 2f) / UnityHelpersShared.Width3d;
        float no2New = headCamPos.z + 2 * spaceWidthLast * (posOnCameraScreen.y - UnityHelpersShared.Height3d / 2f) / UnityHelpersShared.Height3d;

        var x = width / lastWidth * (headCamPos.x - no1New) + no1New;
        var z = MainCamera.orthographicSize / spaceWidthLast * (headCamPos.z - no2New) + no2New;

        HeadCamera.localPosition = new Vector3(x, headCamPos.y, z);
    }
    /// <summary>
    /// A first click records its position and time. A second click within 0.35 s and 40 units
    /// repositions the camera, and resetting firstClickTime makes a third click start a new pair.
    /// </summary>
    private void DoubleClick()
    {
        if (UIHelper.IsAnyElementFocusedOrHovered)
        {
            return;
        }
        if (input.GetMouseButtonDown(0))
        {
            if (Time.time - firstClickTime > doubleClickInterval)
            {
                doubleClickOrigin = UnityHelpersShared.Camera3dMousePosition;
                firstClickTime = Time.time;
            }
            else
            {
                firstClickTime = 0f;
                if ((UnityHelpersShared.Camera3dMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr)
                {
                    RepositionByMouse();
                }
            }
        }
    }

    Vector2 clickPos = Vector2.zero;
    /// <summary>
    /// A left press released within 0.15 s and moved less than 10 units counts as a click on an
    /// issue at the press position; presses over UI are never recorded.
    /// </summary>
    private void Click()
    {
        if (UIHelper.IsAnyElementFocusedOrHovered)
        {
            return;
        }

        if (input.GetMouseButtonDown(0))
        {
            clickPos = UnityHelpersShared.Camera3dMousePosition;
            mouseDownTime = Time.time;
            holdingClick = true;
        }

        if (holdingClick && input.GetMouseButtonUp(0))
        {
            if ((Time.time - mouseDownTime) < 0.15f)
            {
                if (((Vector2)UnityHelpersShared.Camera3dMousePosition - clickPos).sqrMagnitude < 100)
                {
                    Clicks3D.Instance?.ClickOnIssueFromMap(clickPos);
                }
            }

            holdingClick = false;
            mouseDownTime = 0;
        }
    }

    private float mouseDownTime;
    private bool holdingClick;

    /// <summary>
    /// Places the interactive camera at the world point under the cursor at the saved height.
    /// returnedByReposition then makes SwitchCameraTo3D use the selected level's height and turn on
    /// fly mode.
    /// </summary>
    private void RepositionByMouse()
    {
        Statistics.AddStat(StatActionType.MapDoubleTap);
        var pos = UnityHelpersShared.Camera3dMousePosition;
        InteractiveCamera.position = GetWorldPositionByHeightFrom2D(lastIntercativeCameraHeight, pos.x, pos.y);
        returnedByReposition = true;
        Singleton<FeaturesController>.Instance.RevertState();
    }

    /// <summary>
    /// World units per screen pixel vertically; size 108 on a 1080-pixel screen gives 0.2.
    /// </summary>
    private float Pixel2Unit()
    {
        return 2f * MainCamera.orthographicSize / UnityHelpersShared.ui3ScreenHeight;
    }

    /// <summary>
    /// Uses the head camera's vertical distance to the target height, divided by yCos, as the view
    /// depth, then forces the result's Y to exactly that height.
    /// </summary>
    private Vector3 GetWorldPositionByHeightFrom2D(float height, float screenX, float scrennY)
    {
        var delta = (headCamera.position.y - height) / yCos;
        var cameraPos = MainCamera.ScreenToWorldPoint(new Vector3(screenX, scrennY, delta));
        cameraPos.y = height;
        return cameraPos;
    }

    private Touch? lastTouch0;
    private Touch? lastTouch1;
    private Vector2? lastDragPos;
    private int lastTouchCount;
    private bool dragging = false;
    private bool zooming = false;
    private void UpdateManualClippingPlane()
    {
    }

    // IMPLEMENT INTERFACE IToggleConsumer

    public bool IsActive => MapScreen.IsViewInstantiated && MapScreen.Instance.IsVisible;

    private readonly List<TriggerData> triggers = new List<TriggerData>();

    /// <summary>
    /// Passes each input event to the shared strategy together with the map hotkeys.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    /// <summary>
    /// Logs the "Map" label followed by the trigger list.
    /// </summary>
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Map");
        UIHelperShared.Fill(log, triggers, true);
    }
}
