/*
 * Runs a section-cut gizmo in the 3D view. An invisible parent transform carries the cut: its
 * forward is the cut normal and its position is the gizmo point. An attach handle and a line
 * cylinder are parented to it, while a move handle sits out along the normal and a translucent
 * plane mesh shows only while dragging. Input arrives through TryStartDrag, Drag and FinishDrag,
 * or through TryRepositoinCut and CutAt; these move the parent transform, then CutByPlane pushes
 * the clipping plane to SceneBuilder. Update keeps the gizmo on screen, rescales the handles by
 * camera distance and sets the clipping highlight. Combined evented properties switch the handles
 * on and off, and a linked sheet travels with the cut.
 */
using System;
using System.Text.Json.Nodes;
using aux;
using Evvirel;
using UnityEngine;
using UnityEngine.Rendering;
using V50;
using ralveto;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Plane = UnityEngine.Plane;

public class SectionPlaneModel : MonoBehaviour
{
    public static SectionPlaneModel Instance => Singleton<SectionPlaneModel>.Instance;
    /// <summary>
    /// Snapshot taken in TryStartDrag and restored by FinishDrag when the drag is canceled; the
    /// move-handle position is restored only if the drag was a Move.
    /// </summary>
    private struct BeforeDragState
    {
        public Vector3 moveBaseObjectParentForward;
        public Vector3 moveBaseObjectParentPosition;
        public Vector3 moveAlongLineObjectPosition;
        public bool isMoveAlongLineObjectAffected;
    }

    /// <summary>
    /// Attach re-aims the cut at the surface under the pointer; Move slides the existing cut along
    /// its normal.
    /// </summary>
    private enum DragState
    {
        None = 0,
        Attach = 1,
        Move = 2,
    }

    private DragState _dragging = DragState.None;
    /// <summary>
    /// The setter turns off camera navigation while IsDragging is true. IsDragging also needs the
    /// gizmo to be interactable, so a non-None state set while not interactable leaves navigation
    /// on.
    /// </summary>
    private DragState dragging
    {
        get { return _dragging; }
        set
        {
            _dragging = value;
            SettingsServiceBase.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    private SceneBuilder builder => SceneBuilder.Instance;

    new private GameObject moveBaseObjectParent;
    new private Transform moveBaseObjectParentTransform;


    [SerializeField] private SectionCutMoveObject moveObjectPrefab = null;
    /// <summary>
    /// The move handle is not parented; UpdateObjectsPositionAndScale sets its position each frame
    /// from the parent transform.
    /// </summary>
    private SectionCutMoveObject moveAlongLineObject = null;
    private Transform moveAlongLineObjectTransform = null;
    [SerializeField] private GameObject cylinderPrefab = null;
    private GameObject cylinderObject = null;
    private Transform cylinderObjectTransform = null;
    private Material cylinderMaterial;

    [SerializeField] private GameObject attachObjectPrefab = null;
    private GameObject moveBaseObject = null;
    private Transform moveBaseObjectTransform = null;
    private Material  attachObjectMaterial;

    /// <summary>
    /// Visual plane covering the scene bounds on the cut; it is activated in Drag and hidden again
    /// in FinishDrag.
    /// </summary>
    private GameObject        scenePlane             = null;
    private MeshFilter        scenePlaneFilter       = null;
    private MeshFilter        scenePlaneBordersFilter = null;
    private Transform         mainCameraTransform    = null;

    /// <summary>
    /// PositionCutPlane lifts the gizmo planedelta along the normal from the hit point, and
    /// CutByPlane adds 2*planedelta to the clipping distance. The net clipping distance is
    /// therefore -dot(hitPoint, normal) + planedelta; with normal up and a hit at y=3 it comes to
    /// -3 + 0.01.
    /// </summary>
    private    float   planedelta               = 0.01f;
    [SerializeField] private    float   moveGizmoColliderScale   = 1f;
    [SerializeField] private    float   moveGizmoSize            = 15f;
    [SerializeField] private    float   attachGizmoSize          = 15f;
    [SerializeField] private    float   moveGizmoDistanceScale   = 22f;
    [SerializeField] private    float   lineThickness            = 2f;
    /// <summary>
    /// Margins in UI pixels that KeepCutGizmoOnScreen clamps the gizmo's projected position into.
    /// </summary>
    [SerializeField] private    RectOffset keepGizmoOnScreenOffset;
    /// <summary>
    /// Re-projection is skipped when the absolute dot between the clamped screen ray and the cut
    /// normal is at or below this value, that is, when the ray grazes the plane.
    /// </summary>
    [SerializeField] [Range(0f, 1f)] 
    private    float   keepGizmoOnScreenDotProduct  = 0.16f;

    [SerializeField] public Color gizmoColor         = Color.green;
    [SerializeField] public Color gizmoColorSelected = Color.blue;

    private EventedProperty<bool> IsInteractableProp = new EventedProperty<bool>();
    private IGetEventedProperty<bool> IsCutBaseActive;
    private EventedProperty<bool> IsCutBaseMoveAllowed = new EventedProperty<bool>();
    private IGetEventedProperty<bool> IsCutMoveAlongLineActive;

    /// <summary>
    /// Set by Clear; reset by ToggleInteractable(true) and PositionCutAtScreenCenter.
    /// </summary>
    private EventedProperty<bool> JustCleared = new EventedProperty<bool>();
    private IGetEventedProperty<bool> JustClearMatters;

    public EventedProperty<bool> IsSheetExists = new EventedProperty<bool>();

    private BeforeDragState beforeDragState;

    private SceneSheet sceneSheet;

    public EventedProperty<bool> IsSheetLinked = new EventedProperty<bool>();

    private int layerSectionCut;
    private int layerScene;

    /// <summary>
    /// One-shot flag: the next CutByPlane that has a builder records a SectionCut statistic and
    /// clears it.
    /// </summary>
    bool waitingForStatiscticsCut;
    public void ToggleSendStatOnAction( bool sendStat) => waitingForStatiscticsCut = sendStat;

    private void Awake()
    {
        int layerMarkers = LayerMask.NameToLayer("markers");
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        // Mask of every layer except sectionCut and markers, so scene raycasts ignore the gizmo
        // handles themselves.
        layerScene = ~((1 << layerSectionCut) | (1 << layerMarkers));
        
        sceneSheet = Singleton<SceneSheet>.Instance;

        Camera cam = UnityHelpersShared.Camera3d;
        mainCameraTransform = cam.transform;

        // Must run after layerSectionCut is set, because the handles are assigned that layer when
        // created.
        CreateSectionCutObjects();

        // True right after a Clear while no plane cut exists; both handle groups are hidden in
        // that state.
        JustClearMatters = new AllTrueProps(JustCleared, new PropertyNot(SceneBuilder.IsPlaneCutPresentProp));
        // Visibility of the move handle and cylinder follows this combined value through
        // ToggleMoveAlongLineControlActive.
        IsCutMoveAlongLineActive = new AllTrueProps(IsInteractableProp, new PropertyNot(JustClearMatters));
        IsCutMoveAlongLineActive.SetHandlerAndCall( ToggleMoveAlongLineControlActive );

        // The attach handle also needs base moves to be allowed and no sheet in use.
        IsCutBaseActive = new AllTrueProps(IsInteractableProp, IsCutBaseMoveAllowed, new PropertyNot(JustClearMatters), new PropertyNot(IsSheetExists));
        IsCutBaseActive.SetHandlerAndCall( ToggleBaseControlActive );


        EventsShared.OnQuit += AppOnQuit;


        SetDefaultGizmoColors();
    }

    /// <summary>
    /// Once set, ClearSheet does nothing.
    /// </summary>
    bool quitting = false;
    void AppOnQuit(bool silentQuit) => quitting = true;

    public bool IsInteractable()
    {
        return IsInteractableProp.Value;
    }

    /// <summary>
    /// Set by TryRepositoinCut and CutAt so that a drag cannot start in the same frame. It is
    /// cleared at the end of the next Update that passes the rendering and interactable checks.
    /// </summary>
    bool justRepositioned;

    public bool IsAllowForDragStart()
    {
        return
            !SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered &&
            !justRepositioned;
    }

    public bool IsDragging()
    {
        return IsInteractableProp.Value && dragging != DragState.None;
    }

    /// <summary>
    /// Disabling ends any drag. Enabling drops JustCleared, which can bring the handles back even
    /// though no cut is present.
    /// </summary>
    public void ToggleInteractable(bool interactable)
    {
        IsInteractableProp.Value = interactable;
        if (!interactable)
        {
            dragging = DragState.None;
        }

        if (interactable)
            JustCleared.Value = false;
    }

    public void ToggleCutBaseMoveAllowed(bool allowed)
    {
        IsCutBaseMoveAllowed.Value = allowed;
    }

    /// <summary>
    /// Marks the just-cleared state, disables section clipping on the builder if one exists, then
    /// drops any sheet.
    /// </summary>
    public void Clear()
    {
        JustCleared.Value = true;
        
        if (builder != null)
        {
            builder.DisableSectionClipping(false);
            DisableScreenshot.Call();

        }

        ClearSheet();
    }

    public void ClearAndPositionCutControlAtScreenCenterIfNoCut()
    {
        if (!SceneBuilder.IsPlaneCutPresentProp.Value)
            ClearAndPositionCutControlAtScreenCenter();
    }

    /// <summary>
    /// Runs inside UndoRedo3D's accumulation scope, so the clear and the new placement are grouped
    /// together.
    /// </summary>
    public void ClearAndPositionCutControlAtScreenCenter()
    {
        using (V50.UndoRedo3D.AccumulateChangesS())
        {
            Clear();
            PositionCutAtScreenCenter();
        }
    }

    /// <summary>
    /// Projects projectGizmoPos onto the plane to place the gizmo, with no planedelta offset, and
    /// hands plane.distance to the builder unchanged. Example: a plane with normal up and distance
    /// -2 (y=2) and a point (3,5,0) give distance 3 and gizmo position (3,2,0).
    /// </summary>
    public void SetSectionPlane(UnityEngine.Plane plane, Vector3 projectGizmoPos)
    {
        moveBaseObjectParentTransform.forward = plane.normal;

        var distance = plane.GetDistanceToPoint(projectGizmoPos);
        var newPositon = projectGizmoPos - (distance * plane.normal);

        moveBaseObjectParentTransform.position = newPositon;
        if (builder != null)
        {
            builder.SetClippingPlane(plane.normal, plane.distance, false);

            UndoRedo3D.Instance.NotifySectionCutChanged();

            DisableScreenshot.Call();
        }
    }

    /// <summary>
    /// The sheet setter updates IsSheetExists. The sheet counts as linked only if its origin lies
    /// within 0.03 units of the current cut plane.
    /// </summary>
    public void UseSheet(Transform sheet)
    {
        this.sheet = sheet;
        if (IsSheetExists.Value)
        {
            Plane cutPlane = new Plane(moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position);
            float dist = Mathf.Abs( cutPlane.GetDistanceToPoint(sheet.position) );
            IsSheetLinked.Value = ( dist < 0.03f );
        }
        else IsSheetLinked.Value = false;
    }

    public void SetSheetWithReposition(ralveto.Project.Sheet sheetDoc, SViewPort newViewport, bool lookAtSheet)
    {
        sceneSheet.ToggleSheetRepositionMode(true);
        sceneSheet.SetSheet(sheetDoc, newViewport, lookAtSheet);
    }

    public void DisableSheetRepositionMode()
    {
        sceneSheet.ToggleSheetRepositionMode(false);
    }

    public Vector3 GetSheetOriginOffset()
    {
        return sceneSheet.GetOriginOffset();
    }

    /// <summary>
    /// Casts from the sheet origin along the cut normal to find its signed offset from the plane,
    /// then shifts the gizmo and move handle back by that amount so the plane passes through the
    /// sheet. Example: normal up, plane at y=0 and sheet at y=-3 give dist 3 and a shift of
    /// (0,-3,0). A dist of 0 (already on the plane, or the ray parallel to it) changes nothing.
    /// </summary>
    public void PositionSceneCutBySheetCut()
    {
        if (IsSheetExists.Value)
        {
            IsSheetLinked.Value = true;

            Plane cutPlane = new Plane(moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position);
            Ray ray = new Ray(sheet.position, moveBaseObjectParentTransform.forward);
            cutPlane.Raycast(ray, out float dist);
            if (dist != 0)
            {
                Vector3 distance = -ray.direction * dist;
                moveBaseObjectParentTransform.position += distance;
                moveAlongLineObjectTransform.position += distance;
                RecalculatePlanePosition();
                CutByPlane();
            }
        }
    }

    public void UnlinkSheetFromCut()
    {
        IsSheetLinked.Value = false;
    }

    public void ClearSheet()
    {
        using (V50.UndoRedo3D.AccumulateChangesS())
        {
            // Returning inside the using block still disposes the undo accumulation scope.
            if (quitting) return;
            if (IsSheetExists.Value)
            {
                sceneSheet.Clear();
                UseSheet(null);
            }
        }
    }

    Transform _sheet = null;
    private Transform sheet
    {
        get => _sheet;
        set
        {
            // Assigning the same transform again does not re-raise IsSheetExists.
            if (_sheet == value)
                return;
            _sheet = value;
            IsSheetExists.Value = _sheet != null;
        }
    }

    /// <summary>
    /// Ignored while not interactable, while dragging, or while a sheet exists. If the ray hits
    /// nothing, the gizmo stays put but CutByPlane re-applies the current cut and undo is still
    /// notified.
    /// </summary>
    public void TryRepositoinCut(Vector3 screenPos)
    {
        if (!IsInteractable() || IsDragging())
            return;
        if (IsSheetExists.Value)
            return;

        if (UnityHelpersShared.Camera3d == null) return;
        var cam = UnityHelpersShared.Camera3d;
        Ray ray = cam.ScreenPointToRay(screenPos);
        PositionCutPlane( ray );
        CutByPlane();
        UndoRedo3D.Instance.NotifySectionCutChanged();
        justRepositioned = true;
    }

    /// <summary>
    /// Places the cut directly, without the interactable, dragging or sheet checks of
    /// TryRepositoinCut.
    /// </summary>
    public void CutAt( Vector3 position, Vector3 normal )
    {
        PositionCutPlane( position, normal );
        CutByPlane();
        UndoRedo3D.Instance.NotifySectionCutChanged();
        justRepositioned = true;
    }

    /// <summary>
    /// Keeps the builder's current clipping normal and places the gizmo planedelta above pos;
    /// GetCutGizmoPosition undoes this offset.
    /// </summary>
    public void ChangeCutGizmoPosition(Vector3 pos)
    {
        if (builder!=null)
        {
            this.moveBaseObjectParentTransform.forward = builder.ClippingPlane.normal;
            this.moveBaseObjectParentTransform.position = this.moveBaseObjectParentTransform.forward * (this.planedelta) + pos;
        }
    }

    public Vector3 GetCutGizmoPosition() => this.moveBaseObjectParentTransform.position - this.moveBaseObjectParentTransform.forward * this.planedelta;

    private void CutByPlane()
    {
        Vector3 normal = moveBaseObjectParentTransform.forward;
        if (builder!=null)
        {
            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(StatActionType.SectionCut);
            }
            // Unity plane form dot(n, x) + d = 0, with d taken from the gizmo position plus
            // 2*planedelta; see the planedelta note for the net value.
            builder.SetClippingPlane(normal, -Vector3.Dot(moveBaseObjectParentTransform.position, normal) + 2 * planedelta);
            DisableScreenshot.Call();
        }

    }
    // used as a default position after model's cleared
    void PositionCutAtScreenCenter()
    {
        JustCleared.Value = false;
        Vector3 dist;
        // A hit on scene geometry puts the gizmo two thirds of the way to it; a hit 30 units away
        // gives 20. With no hit it goes 14 units ahead of the camera.
        if (UnityHelpersShared.Raycast(UnityHelpersShared.GetCameraForwardRay().Value, out Vector3 point, UnityHelpersShared.Camera3d.farClipPlane,
            layerScene))
        {
            dist = (point - mainCameraTransform.position) * (2f / 3f);
        }
        else
        {
            dist = 14f * mainCameraTransform.forward;
        }
        moveBaseObjectParentTransform.position =
            mainCameraTransform.position + dist;
        Vector3 norm = Vector3.up;
        // Points the normal at world up, giving a horizontal cut; no clipping is applied here,
        // only the gizmo and plane mesh move.
        moveBaseObjectParentTransform.LookAt(moveBaseObjectParentTransform.position + norm);
        RecalculatePlanePosition();

    }

    void RecalculateHighlightThickness()
    {
        if (builder == null) return;
        // The highlight shows only while clipping is on, no drag is in progress, and the cut is
        // not tied to a linked sheet; otherwise it is turned off.
        if (!(IsSheetExists.Value && IsSheetLinked.Value) && dragging == DragState.None && builder.Clipping)
        {
            float dist = Mathf.Abs(builder.ClippingPlane.GetDistanceToPoint(mainCameraTransform.position));

            float thickness = ThicknessFunction(dist, thicknessConstantRange, thicknessMin, thicknessDistanceMultiplier);

            if (!IsInteractable())
            {
                thickness *= nonInteractableThicknessMultiplier;
            }

            builder.SetClippingHighlightThickness(thickness);

        }
        else builder.TurnOffClippingHighlight();
    }

    const float thicknessMin = 0.02f;
    const float thicknessConstantRange = 5f;
    const float thicknessDistanceMultiplier = 0.02f;
    const float nonInteractableThicknessMultiplier = 0.6f;

    /// <summary>
    /// Constant within startConstantRange of the plane, then grows with the square root of the
    /// extra distance. Example: distance 14 gives 0.02 + 0.02*sqrt(9) = 0.08, scaled to 0.048 when
    /// not interactable; distance 3 gives 0.02.
    /// </summary>
    float ThicknessFunction(float distanceToCutPlane, float startConstantRange, float constant, float sqrtMultiplier)
    {
        if (distanceToCutPlane < startConstantRange) return constant;
        else return constant + sqrtMultiplier * Mathf.Sqrt(distanceToCutPlane - startConstantRange);
    }

    /// <summary>
    /// Handler for IsCutBaseActive; only the attach handle is toggled.
    /// </summary>
    void ToggleBaseControlActive(bool active)
    {
        moveBaseObject.SetActive(active);
        DisableScreenshot.Call();
    }

    void ToggleMoveAlongLineControlActive(bool active)
    {
        cylinderObject.SetActive(active);
        moveAlongLineObject.gameObject.SetActive(active);
        DisableScreenshot.Call();
    }

    /// <summary>
    /// The highlight is updated even when the gizmo is not interactable; placement, scaling and the
    /// justRepositioned reset need interactability.
    /// </summary>
    void Update()
    {
        if (!UnityHelpersShared.IsRendering3D)
            return;

        RecalculateHighlightThickness();

        if (!IsInteractable()) 
            return;

        if (!IsDragging())
            KeepCutGizmoOnScreen();
        
        UpdateObjectsPositionAndScale();

        justRepositioned = false;
    }

    /// <summary>
    /// Clamps the gizmo's projected position into the margin box in UI space, converts it back to
    /// camera space, and slides the gizmo within its own plane to where the clamped screen ray
    /// meets it. The y clamp subtracts the top margin from the height and uses the bottom margin as
    /// the minimum, so UI y grows upward.
    /// </summary>
    void KeepCutGizmoOnScreen()
    {
        Vector3 gizmoScreenPos = UnityHelpersShared.Camera3d.WorldToScreenPoint(moveBaseObjectParentTransform.position);
        gizmoScreenPos = (Vector3)UnityHelpersShared.AdoptCameraToUI( (Vector2) gizmoScreenPos);
        Vector3 keepedGizmoScreenPos = gizmoScreenPos;

        keepedGizmoScreenPos.x = Mathf.Min(keepedGizmoScreenPos.x, UnityHelpersShared.ui3ScreenWidth - keepGizmoOnScreenOffset.right);
        keepedGizmoScreenPos.x = Mathf.Max(keepedGizmoScreenPos.x, keepGizmoOnScreenOffset.left);

        keepedGizmoScreenPos.y = Mathf.Min(keepedGizmoScreenPos.y, UnityHelpersShared.ui3ScreenHeight - keepGizmoOnScreenOffset.top);
        keepedGizmoScreenPos.y = Mathf.Max(keepedGizmoScreenPos.y, keepGizmoOnScreenOffset.bottom);

        keepedGizmoScreenPos.z = 0;

        if (keepedGizmoScreenPos.x != gizmoScreenPos.x || keepedGizmoScreenPos.y != gizmoScreenPos.y)
        {
            keepedGizmoScreenPos = (Vector3) UnityHelpersShared.AdoptUIToCamera((Vector2) keepedGizmoScreenPos);
            Ray keepedScreenRay = UnityHelpersShared.Camera3d.ScreenPointToRay(keepedGizmoScreenPos);
            if (Mathf.Abs(Vector3.Dot(keepedScreenRay.direction, moveBaseObjectParentTransform.forward)) > keepGizmoOnScreenDotProduct)
            {
                Plane cutPlane = new Plane(moveBaseObjectParentTransform.forward, moveBaseObjectParentTransform.position);
                if (cutPlane.Raycast(keepedScreenRay, out float dist))
                {
                    moveBaseObjectParentTransform.position = keepedScreenRay.origin + keepedScreenRay.direction * dist;
                }
            }
        }
    }

    /// <summary>
    /// Callers are expected to check IsAllowForDragStart first. Any hit on the sectionCut layer
    /// records a snapshot; a hit that is neither handle leaves the drag state unchanged, and the
    /// return value reflects whatever state results.
    /// </summary>
    public bool TryStartDrag(Ray ray)
    {
        GameObject controlObj = RaycastOnControlObject(ray);
        if (controlObj != null)
        {
            if (controlObj == moveAlongLineObject.gameObject)
            {
                dragging = DragState.Move;
            }
            else if (controlObj == moveBaseObject)
            {
                dragging = DragState.Attach;
            }

            beforeDragState = new BeforeDragState()
            {
                moveBaseObjectParentPosition = moveBaseObjectParentTransform.position,
                moveBaseObjectParentForward = moveBaseObjectParentTransform.forward,
                isMoveAlongLineObjectAffected = dragging == DragState.Move,
                moveAlongLineObjectPosition = moveAlongLineObjectTransform.position
            };

            SetSelectedGizmoColors();
        }

        return dragging != DragState.None;
    }

    public void Drag(Ray ray)
    {
        if (!scenePlane.activeSelf)
        {
            scenePlane.SetActive(true);
        }

        // Move slides the cut along its normal; Attach re-aims the cut at whatever scene surface
        // the ray hits.
        if (dragging == DragState.Move)
        {
            MoveCutByRay(ray);
        }
        else if( dragging == DragState.Attach)
        {
            PositionCutPlane(ray);
        }
    }

    /// <summary>
    /// A cancel restores the snapshot, moves a linked sheet back by the same offset, and re-applies
    /// the old cut. Otherwise the cut is applied and undo is notified inside one accumulation
    /// scope.
    /// </summary>
    public void FinishDrag(bool isCanceled)
    {
        scenePlane.SetActive(false);
        dragging = DragState.None;
        SetDefaultGizmoColors();

        if (isCanceled)
        {
            if (beforeDragState.isMoveAlongLineObjectAffected && IsSheetExists.Value && IsSheetLinked.Value)
            {
                sceneSheet.MoveSheet(beforeDragState.moveBaseObjectParentPosition - moveBaseObjectParentTransform.position);
            }
            moveBaseObjectParentTransform.position = beforeDragState.moveBaseObjectParentPosition;
            moveBaseObjectParentTransform.forward = beforeDragState.moveBaseObjectParentForward;
            if (beforeDragState.isMoveAlongLineObjectAffected)
                moveAlongLineObjectTransform.position = beforeDragState.moveAlongLineObjectPosition;

            RecalculatePlanePosition();
            CutByPlane();
        }
        else
        {
            using (V50.UndoRedo3D.AccumulateChangesS())
            {
                CutByPlane();
                UndoRedo3D.Instance.NotifySectionCutChanged();
            }
        }
    }

    GameObject RaycastOnControlObject(Ray ray)
    {
        // Only the sectionCut layer is tested, so scene geometry never blocks a handle hit.
        if (Physics.Raycast(ray, out RaycastHit hit, UnityHelpersShared.Camera3d.farClipPlane, 1 << layerSectionCut))
        {
            return hit.collider.gameObject;
        }

        return null;
    }

    // Move a cut along Ray so, that the ray passes along the cutGizmo `moving direction` axis
    // Nothing to do with a cut plane, the cut is moved as a whole (along already existed plane)
    void MoveCutByRay(Ray ray)
    {
        Vector3 normal = moveBaseObjectParentTransform.forward;
        // moveLineNormal is perpendicular to the ray and lies in the plane spanned by the ray and
        // the cut normal. The plane through the ray origin with this normal therefore contains the
        // ray.
        Vector3 moveLineNormal = Vector3.Cross(Vector3.Cross(normal, ray.direction), ray.direction).normalized;

        float addition = -Vector3.Dot(moveLineNormal, ray.origin);
        float temp = Vector3.Dot(moveLineNormal, normal);
        if (Math.Abs(temp) < 1e-5f)
        {
            Debug.LogWarning("close to zero");
            return;
        }
        // Solves dot(m, handle + t*normal) + addition = 0 for t, the step along the normal that
        // brings the move handle onto that plane. When the normal is parallel to the ray the
        // crosses vanish, temp is near zero, and the method returns earlier.
        float mult = -(addition + Vector3.Dot(moveLineNormal, moveAlongLineObjectTransform.position))/temp;

        Vector3 shiftVector = mult * normal;
        moveAlongLineObjectTransform.position += shiftVector;
        moveBaseObjectParentTransform.position += shiftVector;

        if (IsSheetExists.Value && IsSheetLinked.Value)
        {
            sceneSheet.MoveSheet(shiftVector);
        }

        RecalculatePlanePosition();

        CutByPlane();
    }

    void SetSelectedGizmoColors()
    {
        ToggleGizmosColor(true);
    }

    void SetDefaultGizmoColors()
    {
        ToggleGizmosColor(false);
    }

    void ToggleGizmosColor(bool selected)
    {
        // SetColor on the move handle, and the two per-renderer material instances, get the same
        // colour.
        var color = selected ? gizmoColorSelected : gizmoColor;

        moveAlongLineObject.SetColor(color);
        attachObjectMaterial.color = color;
        cylinderMaterial.color = color;
    }

    void UpdateObjectsPositionAndScale()
    {
        if (moveAlongLineObject.gameObject.activeSelf)
        {
            // dist is measured before the handle is moved below, so it reflects last frame's
            // handle position.
            RecalculateSize(mainCameraTransform.position, moveAlongLineObjectTransform, moveGizmoSize);

            Vector3 dist = moveAlongLineObjectTransform.position - mainCameraTransform.position;
            float gizmoScale = GetGizmoScale(dist, moveGizmoDistanceScale);

            // The handle sits gizmoScale units out along the normal from the gizmo and faces back
            // toward it.
            moveAlongLineObjectTransform.position = moveBaseObjectParentTransform.position + moveBaseObjectParentTransform.forward * gizmoScale;
            moveAlongLineObjectTransform.LookAt(moveBaseObjectParentTransform.position);

            moveAlongLineObject.SetColliderScale( moveGizmoColliderScale );

            float lineLength = (moveBaseObjectParentTransform.position - moveAlongLineObject.rightConeTransform.position).magnitude;
            // Radius grows linearly with camera distance: lineThickness 2 at 50 units gives 50 *
            // 0.02 * 0.01 = 0.01.
            float lineRadius = dist.magnitude * (lineThickness / 100) * 0.01f;
            cylinderObjectTransform.localScale = new Vector3(lineRadius, lineRadius, lineLength);

        }
        if (moveBaseObject.activeSelf)
        {
            RecalculateSize(mainCameraTransform.position, moveBaseObjectTransform, attachGizmoSize);
        }
    }

    void RecalculatePlanePosition()
    {
        if (builder != null)
        {
            // The scene's bounding box limits the plane quad; its four vertices overwrite both the
            // filled mesh and the border strip.
            builder.GetAaBbObjects(out Vector3 min, out Vector3 max);
            Vector3[] verticies = CalculatePlane(moveBaseObjectParentTransform.position, moveBaseObjectParentTransform.forward, min, max);

            scenePlaneFilter.mesh.vertices = verticies;
            scenePlaneBordersFilter.mesh.vertices = verticies;

            scenePlaneFilter.mesh.RecalculateBounds();
            scenePlaneBordersFilter.mesh.RecalculateBounds();
        }
    }

    bool PositionCutPlane(Ray ray)
    {
        if (builder == null)
            return false;

        bool hit = builder.Raycast_noCheckForTransparency(ray, out SceneBuilder.RaycastHitObj hitObj, UnityHelpersShared.Camera3d.farClipPlane, layerScene);
        if (hit)
        {
            // A back-face hit flips the surface normal.
            var reverse = hitObj.backface ? -1 : 1;
            Vector3 normal = hitObj.normal * reverse;
            PositionCutPlane( hitObj.point, normal );
        }

        return hit;
    }

    private void PositionCutPlane(in Vector3 point, in Vector3 normal)
    {
        moveBaseObjectParentTransform.forward = normal;
        moveBaseObjectParentTransform.position = moveBaseObjectParentTransform.forward * planedelta + point;
        RecalculatePlanePosition();
        DisableScreenshot.Call();
    }

    /// <summary>
    /// Uniform scale from GetGizmoScale, keeping gizmos a similar on-screen size.
    /// </summary>
    public static void RecalculateSize(Vector3 camPos, Transform obj, float sizeKoeff = 15f)
    {
        Vector3 dist = obj.position - camPos;

        float size = GetGizmoScale(dist, sizeKoeff);
        obj.localScale = new Vector3(size, size, size);
    }

    /// <summary>
    /// A quadratic in distance below 115 units and a square root beyond; both give about
    /// 1.072*sizeKoeff at 115, so the curve is continuous. Example: distance 10 gives 15 * (-0.004
    /// + 0.138 + 0.01445) ≈ 2.23.
    /// </summary>
    private static float GetGizmoScale(Vector3 dist, float sizeKoeff)
    {
        float scale;
        if (dist.magnitude < 115f)
        {
            scale = sizeKoeff * (-0.00004f * dist.sqrMagnitude + 0.0138f * dist.magnitude + 0.01445f);
        }
        else
        {
            scale = sizeKoeff * Mathf.Sqrt(dist.magnitude / 100);
        }

        return scale;
    }

    private void CreateSectionCutObjects()
    {
        moveBaseObjectParent = new GameObject("Cut MoveBaseObjectParent");
        moveBaseObjectParentTransform = moveBaseObjectParent.transform;

        moveAlongLineObject = Instantiate(moveObjectPrefab.gameObject).GetComponent<SectionCutMoveObject>();
        moveAlongLineObjectTransform = moveAlongLineObject.gameObject.transform;
        moveAlongLineObject.gameObject.layer = layerSectionCut;

        moveBaseObject = Instantiate(attachObjectPrefab);
        moveBaseObject.layer = layerSectionCut;
        moveBaseObjectTransform = moveBaseObject.transform;
        moveBaseObjectTransform.parent = moveBaseObjectParentTransform;
        moveBaseObjectTransform.localPosition = Vector3.zero;
        moveBaseObjectTransform.localRotation = Quaternion.identity;
        var attachObjectRenderer = moveBaseObject.GetComponentInChildren<MeshRenderer>();
        // Renderer.material returns a per-renderer instance, so colour changes here do not touch
        // the prefab's shared material.
        attachObjectMaterial = attachObjectRenderer.material;

        scenePlane = new GameObject("SectionCutPlane");
        scenePlaneFilter = scenePlane.AddComponent<MeshFilter>();
        scenePlaneFilter.mesh = CreatePlane();
        // Each quad triangle appears in both windings, so the plane renders from both sides.
        scenePlaneFilter.mesh.triangles = new int[]{0, 1, 2, 0, 2, 3, 3,2,0 ,2,1,0};
        var meshRenderer = scenePlane.AddComponent<MeshRenderer>();
        meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        meshRenderer.material.shader = Shader.Find("Evvirel/SimpleTexture");
        var color = Color.blue;
        color.a = 0.1f;
        meshRenderer.material.color = color;

        // Clone of the plane used as its outline; the line strip revisits vertex 0 to close the
        // loop.
        var planeBordersObject = UnityEngine.Object.Instantiate(scenePlane);
        scenePlaneBordersFilter = planeBordersObject.GetComponent<MeshFilter>();
        planeBordersObject.transform.parent = scenePlane.transform;
        var planeBordersMesh = planeBordersObject.GetComponent<MeshFilter>().mesh;
        planeBordersMesh.SetIndices(new int[] {0, 1, 2, 3, 0}, MeshTopology.LineStrip, 0);
        var color2 = Color.blue;
        color2.a = 0.8f;
        planeBordersObject.GetComponent<MeshRenderer>().material.color = color2;

        // Hidden until a drag begins.
        scenePlane.SetActive(false);

        cylinderObject = Instantiate(cylinderPrefab);
        cylinderMaterial = cylinderObject.GetComponentInChildren<MeshRenderer>().material;
        cylinderObjectTransform = cylinderObject.transform;
        // Parenting makes the cylinder follow the gizmo; its scale is set each frame in
        // UpdateObjectsPositionAndScale.
        cylinderObjectTransform.parent = moveBaseObjectParentTransform;
    }

    /// <summary>
    /// Unit quad in the XY plane centred on the origin; RecalculatePlanePosition later replaces its
    /// vertices.
    /// </summary>
    public static Mesh CreatePlane()
    {
        float siz = 0.5f;
        Mesh mesh = new Mesh();
        mesh.vertices = new Vector3[] {
            new Vector3(-siz, -siz, 0),
            new Vector3(siz, -siz, 0),
            new Vector3(siz, siz, 0),
            new Vector3(-siz, siz,0),
        };
        mesh.uv = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(0, 1),
            new Vector2(1, 1),
            new Vector2(1, 0),
        };
        mesh.triangles = new int[]
        {
            0, 1, 2,
            0, 2, 3,
        };
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Same unit quad as CreatePlane, indexed as a closed line strip.
    /// </summary>
    Mesh CreateBorders()
    {
        float siz = 0.5f;
        var mesh = new Mesh();
        mesh.vertices = new Vector3[] {
            new Vector3(-siz, -siz, 0),
            new Vector3(siz, -siz, 0),
            new Vector3(siz, siz, 0),
            new Vector3(-siz, siz,0),
        };
        mesh.uv = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(0, 1),
            new Vector2(1, 1),
            new Vector2(1, 0),
        };
        mesh.SetIndices(new int[]
        {
            0, 1, 2, 3, 0
        }, MeshTopology.LineStrip, 0);
        return mesh;
    }

    /// <summary>
    /// Builds a parallelogram on the cut plane that covers the bounding box. Each axis pair gives
    /// an in-plane edge vector, and two that are not close to parallel become the sides; the quad
    /// is centred on the box and pushed along the normal to planePosition. Example: normal up and
    /// box size (10,4,6) give v1=(0,0,6) and v2=(10,0,0), a 10 by 6 rectangle at the gizmo's
    /// height.
    /// </summary>
    Vector3[] CalculatePlane(Vector3 planePosition,Vector3 planeNormal, Vector3 min, Vector3 max)
    {
        Vector3 sz = max - min;

        Vector2 xintersect = minIntersection(planeNormal.y, planeNormal.z, sz.y, sz.z);
        Vector3 xintersect3d = new Vector3(0, xintersect.x, xintersect.y);
        Vector2 yintersect = minIntersection(planeNormal.x, planeNormal.z, sz.x, sz.z);
        Vector3 yintersect3d = new Vector3(yintersect.x, 0, yintersect.y);
        Vector2 zintersect = minIntersection(planeNormal.x, planeNormal.y, sz.x, sz.y);
        Vector3 zintersect3d = new Vector3(zintersect.x, zintersect.y, 0);

        Vector3 v1, v2;
        if (Mathf.Abs(Vector3.Dot(xintersect3d.normalized, yintersect3d.normalized)) < 0.5)
        {
            v1 = xintersect3d;
            v2 = yintersect3d;
        }
        else
        {
            v1 = yintersect3d;
            v2 = zintersect3d;
        }
        Vector3 v3 = v1 + v2;

        Vector3 shift = (max + min) / 2 - v3 / 2;
        shift += planeNormal * Vector3.Dot(planePosition - (max + min) / 2, planeNormal);
        return new [] { Vector3.zero + shift, v1 + shift, v3 + shift, v2 + shift };
    }

    /// <summary>
    /// Returns a 2D vector orthogonal to (A,B), picking the shorter of the candidates whose first
    /// or second component equals the box extent. It returns (boxA,0) when both components are
    /// zero.
    /// </summary>
    Vector2 minIntersection(float A, float B, float boxA, float boxB)
    {
        if (A == 0 && B == 0)
            return new Vector2(boxA, 0);
        Vector2 a = new Vector2(boxA, -A * boxA / B);
        Vector2 b = new Vector2(-B * boxB / A, boxB);
        return (a.sqrMagnitude < b.sqrMagnitude) ? a : b;
    }
}
