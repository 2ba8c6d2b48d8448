/*
 * Keeps one oriented box made of six child face quads and turns it into a six-plane clipping
 * volume by passing the faces' planes to SceneBuilder.SetClippingCube. Update advances whichever
 * gesture enumerator SetMode installed, once per frame, and only while the box is interactable and
 * its controls are visible. Each gesture reads mouse input, edits the box transform and re-cuts
 * the scene; on release it recentres the orbit pivot, clears face highlighting and notifies
 * UndoRedo3D. Code can also place the box from min/max corners, six stored planes, a Box, a sheet
 * viewport or the screen centre. The face indices 0 to 5 set up in CreateBox are relied on
 * throughout.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using UnityEngine;
using V50;
using static Evvirel.Clashes.ClashesAPI;
using static Scene3DHelperShared;
using static vim.StatActionType;
using Camera = UnityEngine.Camera;

/// <summary>
/// Faces live in boxPlanes in the order +x, -x, +y, -y, +z, -z of the box's local axes, with each
/// face's forward pointing outward. CutByBox, GetUpperBound, GetLowerBound and the two-plane mode
/// all address faces by these indices, so the order must not change.
/// </summary>
public class SectionBoxModel : MonoBehaviour
{
    /// <summary>
    /// Resolved through Singleton&lt;SectionBoxModel&gt; on every access.
    /// </summary>
    public static SectionBoxModel Instance => Singleton<SectionBoxModel>.Instance;
    /// <summary>
    /// Selects which gesture routine SetMode installs: dragging one face, sliding the whole box
    /// along a face normal, uniform scaling, or rotation about a face normal.
    /// </summary>
    public enum Mode
    {
        MOVE_ONE_FACE,
        MOVE,
        SCALE,
        ROTATE
    }

    /// <summary>
    /// Controls which faces are shown and how RaycastOnBoxObject matches a hit to a face; it is set
    /// only through ActivateMove.
    /// </summary>
    public enum MoveMode
    {
        NORMAL,
        TWO_PLANES,
        BACKFACES
    }

    private const float planeAlpha = 0.1f;
    private const float NotSelectedBorderAlpha = 0.3f;
    private const float SelectedBorderAlpha = 1f;
    /// <summary>
    /// Unit cube used by ScaleAllUpdate when the previous smallest extent was zero, so no
    /// proportions can be kept.
    /// </summary>
    private readonly Vector3 minSizeVec = new Vector3(1, 1, 1);
    /// <summary>
    /// Lower limit, in world units, for a box extent after a one-face drag or a uniform scale.
    /// </summary>
    private const float minSize = 1;

    /// <summary>
    /// Null-checked before each clipping call; when it is absent, box edits still happen but
    /// nothing is cut.
    /// </summary>
    SceneBuilder builder => SceneBuilder.Instance;

    /// <summary>
    /// Together with JustCleared and SceneBuilder.IsBoxCutPresentProp, this feeds
    /// IsControlsVisible, which is built in CreateBox.
    /// </summary>
    private EventedProperty<bool> IsInteractableProp = new EventedProperty<bool>();
    /// <summary>
    /// Set by Clear and reset by CutByBox, PositionBoxAtScreenCenter and ToggleInteractable. While
    /// it is true and no box cut is present, the box object is hidden even when interactable.
    /// </summary>
    private EventedProperty<bool> JustCleared = new EventedProperty<bool>();

    public Mode CurrentMode { get; private set; }

    public bool IsInteractable => IsInteractableProp.Value;

    /// <summary>
    /// Must carry a BoxCollider. It is instantiated once in CreateBox, and that collider's world
    /// bounds also decide whether the camera counts as inside the box.
    /// </summary>
    [SerializeField] private BoxCollider boxPrefab;
    private GameObject box;
    private BoxCollider boxCollider;
    private Transform boxTransform;

    List<SectionPlane> boxPlanes = new List<SectionPlane>();

    /// <summary>
    /// Instantiated eight times in Awake; the prefab needs a MeshRenderer because its material is
    /// recoloured there.
    /// </summary>
    [SerializeField] private GameObject snapPrefab;
    [SerializeField] private Color snapsColor = Color.blue;
    private GameObject snapContainer;

    /// <summary>
    /// One marker per box corner, placed by RotationUpdate while a rotation is snapped; the count
    /// of eight matches the corner loop there.
    /// </summary>
    List<GameObject> snapGizmos = new List<GameObject>();

    /// <summary>
    /// Layer of the face quads; only this layer is tested when picking faces.
    /// </summary>
    private int layerSectionCut;
    /// <summary>
    /// Holds a layer mask, not a layer index: every layer except the face layer and the markers
    /// layer. It is used to find scene geometry under the screen centre.
    /// </summary>
    private int layerScene;

    /// <summary>
    /// The current gesture state machine. SetMode replaces it with a fresh enumerator, so its local
    /// state (selected face, last hit) starts over on every mode change.
    /// </summary>
    IEnumerator gesturesSupport;

    private Transform mainCameraTransform;

    /// <summary>
    /// One-shot flag: the next CutByBox that reaches the builder records a CUT_BOX statistic and
    /// clears it.
    /// </summary>
    private bool waitingForStatiscticsCut = false;

    /// <summary>
    /// Pixel diagonal of the 3D view, set in Start. RotationUpdate divides mouse travel by it, so
    /// the rotation per pixel shrinks as the view gets larger.
    /// </summary>
    private float screenDiag;

    /// <summary>
    /// True when a box cut is present, or when the box is interactable and has not just been
    /// cleared. It gates Update and toggles the box object's visibility.
    /// </summary>
    private IGetEventedProperty<bool> IsControlsVisible;

    /// <summary>
    /// Point captured by Activate2IndividualPlanesMode. On mouse release in two-plane mode, faces 2
    /// and 3 are pushed outward until this point lies on or inside them.
    /// </summary>
    private Vector3 boundsEdgePointForIndividualMode;

    private MoveMode moveMode;

    private void Start()
    {
        // Example: a 1920 by 1080 view gives a diagonal of about 2203 pixels.
        screenDiag = Mathf.Sqrt(UnityHelpersShared.Width3d * UnityHelpersShared.Width3d + UnityHelpersShared.Height3d * UnityHelpersShared.Height3d);
    }

    public void ToggleSendStatOnAction(bool sendStat)
    {
        waitingForStatiscticsCut = sendStat;
    }

    private void Awake()
    {
        // Goes through the property setter, so the navigation flag in the settings is written as
        // enabled from the start.
        dragging = false;

        Camera camera = UnityHelpersShared.Camera3d;
        mainCameraTransform = camera.transform;
        int layerMarkers = LayerMask.NameToLayer("markers");
        // layerSectionCut must be known before CreateBox, because CreatePlaneWithBorder assigns it
        // to every face it builds.
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        layerScene = ~((1 << layerSectionCut) | (1 << layerMarkers));//raycast layers

        CreateBox();

        snapContainer = new GameObject("SectionBox snapObjects");
        // Eight markers, one per box corner. They share snapsColor and hang under one container,
        // so a single SetActive shows or hides them all.
        for (int i = 0; i < 8; ++i)
        {
            GameObject snapObj = UnityEngine.Object.Instantiate(snapPrefab);
            snapObj.GetComponent<MeshRenderer>().material.color = snapsColor;
            snapGizmos.Add(snapObj);
            snapObj.transform.parent = snapContainer.transform;
        }
        snapContainer.SetActive(false);
        // Installs the one-face drag as the gesture active from the start.
        SetMode(Mode.MOVE_ONE_FACE);
    }

    /// <summary>
    /// With explicit bounds, the box is fitted to them and clipping is applied. Without bounds, a
    /// new box is made only when no box cut is present yet; otherwise nothing changes.
    /// </summary>
    public void CutObjectsByBoxOrCreateNewIfNoCut(MinMax? minmax = null, bool useLastClickToRotate = false)
    {
        if (minmax != null)
        {
            CutObjectsByBox(minmax.Value.min, minmax.Value.max, useLastClickToRotate);
        }
        else if (!SceneBuilder.IsBoxCutPresentProp.Value)
        {
            CreateNewBoxAtScreenCenter(useLastClickToRotate);
        }
    }

    /// <summary>
    /// Clear turns clipping off first. The new box is only positioned here, so the scene is not cut
    /// again until a later step reaches CutByBox. Clear sets JustCleared and the positioning resets
    /// it, so the box shows again when interactable.
    /// </summary>
    public void CreateNewBoxAtScreenCenter(bool useLastClickToRotate = false)
    {
        Clear();
        PositionBoxAtScreenCenter();

        if (useLastClickToRotate)
        {
            RotateOnLastClickNormal(false);
        }
    }

    public void SetSectionBox(vim.Marker marker)
    {
        // A null marker is ignored without any message.
        if (marker == null) return;
        var sectionPlanes = marker.Sectioncuts;
        SetSectionBox(sectionPlanes);
    }

    /// <summary>
    /// Expects exactly six planes in face-pair order. Only the normals of planes 0, 2 and 4 are
    /// used; planes 1, 3 and 5 contribute just their distances. All of these values are negated
    /// before they reach the nine-value overload, and any other count only logs an error.
    /// </summary>
    public void SetSectionBox(List<vim.Marker.Plane> sectionPlanes)
    {
        if (sectionPlanes != null && sectionPlanes.Count == 6)
        {
            SetSectionBox(-sectionPlanes[0].normal.ToV3(), -sectionPlanes[0].dist,
                -sectionPlanes[1].dist, -sectionPlanes[2].normal.ToV3(), -sectionPlanes[2].dist, -sectionPlanes[3].dist,
                -sectionPlanes[4].normal.ToV3(), -sectionPlanes[4].dist, -sectionPlanes[5].dist);
        }
        else
        {
            Debug.LogError("Exception: box cut is wrong");
        }
    }

    /// <summary>
    /// Candidate camera placement for the sheet view: where to stand, what to look at, and a weight
    /// that divides the distance, so a larger weight lets the candidate win from farther away.
    /// </summary>
    struct Cam2InterestPos
    {
        public Vector3 camPos;
        public Vector3 interestPoint;
        public float priorityKff;

        public Cam2InterestPos(Vector3 camPos, Vector3 interestPoint, float priorityKff)
        {
            this.camPos = camPos;
            this.interestPoint = interestPoint;
            this.priorityKff = priorityKff;
        }
    }

    /// <summary>
    /// Builds a slab-shaped box over a sheet viewport and cuts with it. It then flies the camera to
    /// one of four oblique views of the sheet, chosen by weighted distance from the current camera.
    /// </summary>
    public void CreateBoxOverSheetAndFlyCamera(ralveto.Project.Sheet sheetDoc, vim.SViewPort port, float upperBound, float lowerBound)
    {
        Vector3 pos00 = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, Vector2.zero);
        Vector3 pos10 = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(1, 0));
        Vector3 pos01 = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0, 1));
        // Sheet edge vectors along the viewport's x and y. Their cross product is the sheet
        // normal, so the box's local y follows the normal and its local z follows axis02.
        Vector3 axis01 = pos10 - pos00;
        Vector3 axis02 = pos01 - pos00;
        Vector3 normal = Vector3.Cross(axis01, axis02).normalized;
        // The slab spans -upperBound to -lowerBound along the normal from the sheet plane.
        // Example: upperBound 3 and lowerBound -1 put the centre 1 unit along -normal with height
        // 4, so the faces lie at +1 and -3.
        Vector3 center = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f)) - 0.5f * normal * (upperBound + lowerBound);

        boxTransform.position = center;
        boxTransform.rotation = Quaternion.LookRotation(axis02, normal);
        boxTransform.localScale = new Vector3(axis01.magnitude, upperBound - lowerBound, axis02.magnitude);
        // Clipping is applied immediately; unlike the public SetSectionBox overloads, this path
        // does not notify UndoRedo3D.
        CutByBox();

        // Each candidate stands 0.6 times the sheet's x length away, along axis02 tilted by plus
        // or minus 30 degrees about axis01.
        float sheetHeightToCameraMove = 0.6f;
        float rotationStepDegrees = 30;
        Vector3 camDirUp2 = Quaternion.AngleAxis(rotationStepDegrees, axis01.normalized) * axis02.normalized;
        camDirUp2 *= axis01.magnitude * sheetHeightToCameraMove;
        Vector3 camDirUp1 = Quaternion.AngleAxis(-rotationStepDegrees, axis01.normalized) * axis02.normalized;
        camDirUp1 *= axis01.magnitude * sheetHeightToCameraMove;

        Vector3 sheetTopCenter = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0f));
        Vector3 sheetBottomCenter = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 1f));
        // Two candidates look at the top-centre of the sheet and two at the bottom-centre. The
        // bottom ones carry weight 1.5 and are therefore favoured.
        List<Cam2InterestPos> cam2InterestPoses = new List<Cam2InterestPos>()
        {
            new Cam2InterestPos(-camDirUp2 + sheetTopCenter, sheetTopCenter, 1),
            new Cam2InterestPos(-camDirUp1 + sheetTopCenter, sheetTopCenter, 1),
            new Cam2InterestPos(camDirUp2 + sheetBottomCenter, sheetBottomCenter, 1.5f),
            new Cam2InterestPos(camDirUp1 + sheetBottomCenter, sheetBottomCenter, 1.5f)
        };

        Vector3 currentCamPos = UnityHelpersShared.CameraTransform.position;
        int chosenCamPosInd = 0;
        float prevDist = float.MaxValue;
        // Picks the candidate with the smallest distance divided by weight. Example: a top
        // candidate 30 units away scores 30, and a bottom one 40 units away scores about 26.7, so
        // the bottom one wins.
        for (int i = 0; i < cam2InterestPoses.Count; i++)
        {
            var c2p = cam2InterestPoses[i];
            normal = currentCamPos - c2p.camPos;
            float dist = normal.magnitude / c2p.priorityKff;
            if (dist < prevDist)
            {
                prevDist = dist;
                chosenCamPosInd = i;
            }
        }

        var finalCamPlace = cam2InterestPoses[chosenCamPosInd];
        // FlyCamera receives the chosen position first and the look direction from it to the
        // interest point second.
        Vector3 camDirection = finalCamPlace.camPos;
        Vector3 lookAt = finalCamPlace.interestPoint - camDirection;
        Vector3 sheetViewUp = CalculateUp(lookAt);

        LSingleton<FlyCameraShared>.Instance.FlyCamera(camDirection, lookAt, sheetViewUp, false);
    }

    /// <summary>
    /// Raised by ActivateMove unless callChanges is false.
    /// </summary>
    public event Action OnMoveModeChanged;
    public MoveMode CurrentMoveMode => moveMode;

    /// <summary>
    /// Режим перемещения бокса: когда выделяешь любую поверхность бокса
    /// и можешь двигать её
    /// </summary>
    public void ActivateNormalMoveMode(bool callChanges = true)
    {
        // Every face is visible, every face collider is off and the box collider is on. In this
        // mode RaycastOnBoxObject therefore matches faces by the hit normal.
        ActivateMove(MoveMode.NORMAL, Vector3.zero, true, i => (true, false), callChanges);
    }

    /// <summary>
    /// Режим перемещения бокса: выделить и двигать можно только верхнюю или нижнюю поверхность
    /// </summary>
    public void Activate2IndividualPlanesMode(Vector3 pivotPoint, bool callChanges = true)
    {
        // Only faces +y and -y in box space stay visible and pickable. The box collider is turned
        // off, which leaves those two face colliders as the pick targets.
        HashSet<int> enabledPlaneIndexes = new HashSet<int> { 2, 3 };
        Func<int, (bool planeVisibility, bool planeCollider)> planeVisibilityAndColliderFunction = i =>
        {
            bool enabled = enabledPlaneIndexes.Contains(i);
            return (enabled, enabled);
        };

        ActivateMove(MoveMode.TWO_PLANES, pivotPoint, false, planeVisibilityAndColliderFunction, callChanges);
    }

    /// <summary>
    /// Режим перемещения бокса: когда выделяешь только задние поверхности.
    /// срабатывает, когда удерживаешь клавиш Alt
    /// </summary>
    public void ActivateBackfaceMoveMode(bool callChanges = true)
    {
        // Which faces show is decided by BackfaceFunc. While Alt is held, MoveOneUpdate refreshes
        // this every frame, because the result depends on the camera position.
        ActivateMove(MoveMode.BACKFACES, Vector3.zero, false, BackfaceFunc, callChanges);
    }

    (bool visibility, bool collider) BackfaceFunc(int i)
    {
        // A face shows only when the camera is not on its outward side, that is, when it is seen
        // from within its half-space. Its collider is requested on in every case.
        bool backface = true;
        return (!GetPlane(i).GetSide(mainCameraTransform.position), backface);
    }

    /// <summary>
    /// Stores the mode and the pivot point and switches the box collider. It then asks the supplied
    /// function, per face index, whether to show that face and whether to enable its collider.
    /// Passing callChanges as false suppresses OnMoveModeChanged.
    /// </summary>
    private void ActivateMove(MoveMode mode,
        Vector3 boundsEdgePoint,
        bool enableBoxCollider,
        Func<int, (bool visibility, bool collider)> planeVisibilityAndColliderFunction,
        bool callChanges = true)
    {
        moveMode = mode;
        this.boundsEdgePointForIndividualMode = boundsEdgePoint;
        boxCollider.enabled = enableBoxCollider;
        for (int i = 0; i < boxPlanes.Count; i++)
        {
            var boxPlane = boxPlanes[i];
            (bool v, bool col) = planeVisibilityAndColliderFunction(i);
            boxPlane.tm.gameObject.SetActive(v);
            boxPlane.ToggleCollider(col);
        }

        if (callChanges)
        {
            OnMoveModeChanged?.Invoke();
        }

        DisableScreenshot.Call();
    }

    /// <summary>
    /// Recomputed every frame because face visibility depends on where the camera currently is; it
    /// does nothing outside backface mode.
    /// </summary>
    private void RefreshBackfaces()
    {
        if (moveMode != MoveMode.BACKFACES)
        {
            return;
        }

        for (int i = 0; i < boxPlanes.Count; i++)
        {
            var boxPlane = boxPlanes[i];
            (bool v, bool col) = BackfaceFunc(i);
            boxPlane.tm.gameObject.SetActive(v);
            boxPlane.ToggleCollider(col);
        }
    }

    /// <summary>
    /// Signed distance from the point to face 3 with the sign flipped, so it is positive when the
    /// point lies on the inner side of that face.
    /// </summary>
    public float GetUpperBound(Vector3 point)
    {
        return -1 * GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, point);
    }

    /// <summary>
    /// Signed distance from the point to face 2, positive when the point lies outside the box
    /// beyond that face.
    /// </summary>
    public float GetLowerBound(Vector3 point)
    {
        return GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, point);
    }

    private float GetSignedDistanceToPlane(int planeIndex, Vector3 point)
    {
        Plane p = GetPlane(planeIndex);

        return p.GetDistanceToPoint(point);
    }

    /// <summary>
    /// Unity plane through the face centre with the face's outward normal, so GetDistanceToPoint is
    /// positive outside the box on that face's side.
    /// </summary>
    private Plane GetPlane(int planeIndex)
    {
        var plane = boxPlanes[planeIndex];
        return new Plane(plane.tm.forward, plane.tm.position);
    }

    /// <summary>
    /// Uses twice the half extents as the full size. The box's forward is Right cross Up and its up
    /// is Box.Up. silently is only passed on to the builder; the undo notification happens either
    /// way.
    /// </summary>
    public void SetSectionBox(Box box, bool silently = false)
    {
        var forward = box.Right;
        var up = box.Up;
        var center = box.Center;
        var size = 2 * box.Ext;

        var n = Vector3.Cross(forward, up).normalized;

        CutByBox(n, up, center, size, silently);
    }

    /// <summary>
    /// Builds the box from three face pairs that each share one normal. A pair's faces satisfy n·x
    /// = -dA and n·x = dB, the form CutByBox emits. So (dA - dB)/2 is minus the centre's coordinate
    /// along n, and |dA + dB| is the extent.
    /// </summary>
    public void SetSectionBox(Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5, bool silently = false)
    {
        float dx = (d0 - d1) * 0.5f;
        float dy = (d2 - d3) * 0.5f;
        float dz = (d4 - d5) * 0.5f;
        // Solves n0·c = -dx, n2·c = -dy, n4·c = -dz using the triple-product form of Cramer's
        // rule. Example: normals along x, y, z and an x pair with d0 = -8 and d1 = 2 give dx = -5,
        // centre x = 5 and size 6.
        var center = -(dx * Vector3.Cross(n2, n4) + dy * Vector3.Cross(n4, n0) + dz * Vector3.Cross(n0, n2)) / Vector3.Dot(n0, Vector3.Cross(n2, n4));

        // LookRotation(n0, n2) makes n0 the local z and n2 the local y. So the n0 pair's extent
        // goes into scale.z and the n4 pair's extent into scale.x.
        var size = new Vector3(Mathf.Abs(d4 + d5), Mathf.Abs(d2 + d3), Mathf.Abs(d0 + d1));

        CutByBox(n0, n2, center, size, silently);
    }

    /// <summary>
    /// Central path for code-driven placement: sets the centre, orientation and full size, cuts,
    /// then always notifies UndoRedo3D.
    /// </summary>
    private void CutByBox(Vector3 forward, Vector3 upward, Vector3 center, Vector3 scale, bool silently)
    {
        boxTransform.position = center;
        boxTransform.rotation = Quaternion.LookRotation(forward, upward);
        boxTransform.localScale = scale;
        CutByBox(silently);
        UndoRedo3D.Instance.NotifySectionCutChanged();
    }

    /// <summary>
    /// Any call clears JustCleared, so the box can show again. Turning interaction off also ends a
    /// drag, which re-enables navigation through the dragging setter.
    /// </summary>
    public void ToggleInteractable(bool interactable)
    {
        IsInteractableProp.Value = interactable;
        JustCleared.Value = false;

        if (!interactable)
        {
            dragging = false;
        }
    }

    /// <summary>
    /// Applied to every face: the fill renderer is hidden when transparent, and the border colour
    /// switches.
    /// </summary>
    public void ToggleFacesTransparent(bool transparent)
    {
        boxPlanes.ForEach(p => p.ToggleMode(transparent));
    }

    /// <summary>
    /// Leaving MOVE_ONE_FACE while backface mode is on first resets to normal mode, because only
    /// MoveOneUpdate watches for the Alt release that ends it. A new enumerator for the chosen
    /// gesture then replaces the old one.
    /// </summary>
    public void SetMode(Mode mode)
    {
        CurrentMode = mode;

        if (CurrentMode != Mode.MOVE_ONE_FACE && moveMode == MoveMode.BACKFACES)
        {
            ActivateNormalMoveMode();
        }

        switch (CurrentMode)
        {
            case Mode.MOVE_ONE_FACE:
                gesturesSupport = MoveOneUpdate();
                break;
            case Mode.MOVE:
                gesturesSupport = MoveUpdate();
                break;
            case Mode.SCALE:
                gesturesSupport = ScaleAllUpdate();
                break;
            case Mode.ROTATE:
                gesturesSupport = RotationUpdate();
                break;
            default:
                gesturesSupport = gesturesSupport;
                break;
        }
    }

    /// <summary>
    /// Index names for faces 2 (+y) and 3 (-y), used by the bound queries and by two-plane mode.
    /// </summary>
    const int LOWER_BOUND_PLANE_INDEX = 2;
    const int UPPER_BOUND_PLANE_INDEX = 3;

    /// <summary>
    /// Clipping is turned off only when the builder exists. JustCleared is set either way, which
    /// hides the box unless a box cut is still reported present.
    /// </summary>
    public void Clear()
    {
        dragging = false;
        if (builder != null)
        {
            builder.DisableSectionClipping();
            DisableScreenshot.Call();
        }

        JustCleared.Value = true;
    }

    private bool _dragging;
    /// <summary>
    /// Every write also sets the settings' NavigationEnable to the opposite of IsDragging, so
    /// camera navigation stops during an interactable drag and resumes when it ends. The backing
    /// field is written first so that IsDragging sees the new value.
    /// </summary>
    private bool dragging
    {
        get => _dragging;
        set
        {
            _dragging = value;
            SettingsServiceBase.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    /// <summary>
    /// True only when a drag is under way and the box is interactable.
    /// </summary>
    public bool IsDragging()
    {
        return IsInteractableProp.Value && dragging;
    }

    public Vector3 GetBoxCenter()
    {
        return boxTransform.position;
    }

    /// <summary>
    /// The largest absolute distance from the centre to any face, which is half the largest extent,
    /// not the distance to a corner. Example: scale (4, 10, 6) gives 5.
    /// </summary>
    public float GetBoxRadius()
    {
        Vector3 boxCenter = GetBoxCenter();
        float radius = 0;
        for (int i = 0; i < boxPlanes.Count; i++)
        {
            Plane p = GetPlane(i);
            float signedDist = Mathf.Abs(p.GetDistanceToPoint(boxCenter));
            if (signedDist > radius)
            {
                radius = signedDist;
            }
        }
        return radius;
    }

    public event Action OnFinishUpdate;
    /// <summary>
    /// Advances the installed gesture by one step per frame, then raises OnFinishUpdate. Nothing
    /// runs while the box is not interactable or its controls are hidden.
    /// </summary>
    private void Update()
    {
        if (IsInteractable && IsControlsVisible.Value)
        {
            if (gesturesSupport != null)
            {
                gesturesSupport.MoveNext();
                OnFinishUpdate?.Invoke();
            }
        }
    }

    /// <summary>
    /// Slides the whole box along the normal of the face grabbed with the left button: press picks
    /// the face, hold moves it, release commits.
    /// </summary>
    IEnumerator MoveUpdate()
    {
        SectionPlane selectedPlane = null;
        Vector3 previousHit = Vector3.zero;

        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0) && !SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered)
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);

                if (selectedPlane != null)
                {
                    dragging = true;
                }
            }

            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                // currentHit is the point nearest the mouse ray on the line through the previous
                // hit along the face normal. Only the part of the motion along that normal moves
                // the box.
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out Vector3 currentHit))
                {
                    var projectedOntoPlaneNormal = Vector3.Dot(selectedPlane.tm.forward, currentHit - previousHit);
                    boxTransform.position += projectedOntoPlaneNormal * selectedPlane.tm.forward;
                    previousHit = currentHit;
                }
                // The scene is re-cut every held frame, even when no point could be found.
                CutByBox();
            }

            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                dragging = false;
                selectedPlane = null;

                // Release recentres the orbit pivot on the box, removes face highlighting and
                // records the new state for undo.
                SetPivotInBoxCenter();

                ClearSelection();
                UndoRedo3D.Instance.NotifySectionCutChanged();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Drags a single face while the opposite face stays put, with the same press, hold and release
    /// pattern as MoveUpdate. Pressing Left Alt in normal mode switches to backface mode, and
    /// releasing it switches back.
    /// </summary>
    IEnumerator MoveOneUpdate()
    {
        SectionPlane selectedPlane = null;
        Vector3 previousHit = Vector3.zero;

        while (true)
        {
            if (Input.GetKeyDown(KeyCode.LeftAlt) && moveMode == MoveMode.NORMAL)
            {
                ActivateBackfaceMoveMode();
            }
            else if (moveMode == MoveMode.BACKFACES && Input.GetKeyUp(KeyCode.LeftAlt))
            {
                ActivateNormalMoveMode();
            }
            if (moveMode == MoveMode.BACKFACES)
            {
                RefreshBackfaces();
            }

            if (selectedPlane == null && Input.GetMouseButtonDown(0) && !SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered)
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);

                if (selectedPlane != null)
                {
                    dragging = true;
                }
            }

            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out Vector3 currentHit))
                {
                    Vector3 delta = currentHit - previousHit;
                    float projectedOntoPlaneNormal = Vector3.Dot(selectedPlane.tm.forward, delta);

                    // Example: on a box 10 units long along this axis, a 2-unit outward drag makes
                    // it 12 long and shifts the centre by 1, so the opposite face does not move.
                    MovePlaneByDelta(selectedPlane, projectedOntoPlaneNormal);

                    previousHit = currentHit;
                }

                CutByBox();
            }

            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                // The two-plane corrections and the undo notification happen inside one
                // accumulator scope obtained from UndoRedo3D.
                using (UndoRedo3D.Accumulator undo = UndoRedo3D.AccumulateChangesS())
                {
                    if (moveMode == MoveMode.TWO_PLANES)
                    {
                        // If the pivot point lies outside face 3 or face 2, its signed distance is
                        // positive. That face is then moved outward by exactly that distance, so
                        // the point ends up on it.
                        float distanceUpperBound = GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
                        if (distanceUpperBound > 0)
                        {
                            MovePlaneByDelta(boxPlanes[UPPER_BOUND_PLANE_INDEX], distanceUpperBound);
                        }

                        float distanceLowerBound = GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
                        if (distanceLowerBound > 0)
                        {
                            MovePlaneByDelta(boxPlanes[LOWER_BOUND_PLANE_INDEX], distanceLowerBound);
                        }

                        CutByBox();
                    }

                    dragging = false;
                    selectedPlane = null;

                    SetPivotInBoxCenter();

                    ClearSelection();
                    UndoRedo3D.Instance.NotifySectionCutChanged();
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Moves one face by delta along its outward normal: the extent grows by delta and the centre
    /// shifts by half of it, so the opposite face keeps its place. If the extent would fall below
    /// minSize, it is clamped there and the centre takes the rest. The dragged face still moves the
    /// full delta and pushes the opposite face along. Example: extent 3 and delta -5 give a scale
    /// change of -2 and a centre shift of -4, leaving a box 1 unit long.
    /// </summary>
    private void MovePlaneByDelta(SectionPlane selectedPlane, float delta)
    {
        float planeLocalScale = delta;
        // scaleValue holds a single 1 on this face's axis, so the dot product picks out the box's
        // extent along it.
        float currentScale = Vector3.Dot(selectedPlane.scaleValue, boxTransform.localScale);
        if (currentScale + planeLocalScale < minSize)
        {
            planeLocalScale = minSize - currentScale;
        }
        float change = delta - .5f * planeLocalScale;

        boxTransform.position += change * selectedPlane.tm.forward;
        boxTransform.localScale += planeLocalScale * selectedPlane.scaleValue;
    }

    /// <summary>
    /// Scales the whole box uniformly around its centre and keeps its proportions. A drag can only
    /// start with the cursor over the box or with the camera inside it.
    /// </summary>
    IEnumerator ScaleAllUpdate()
    {
        Plane startPlane = default;
        Vector3 previousHit = Vector3.zero;
        Vector3 currentHit = Vector3.zero;

        while (true)
        {
            if (!dragging && Input.GetMouseButtonDown(0) && !SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered && IsMouseOnBox())
            {
                // The drag plane faces the camera and passes through the box centre; every hit for
                // this drag is taken on it.
                startPlane = new Plane(mainCameraTransform.forward, boxTransform.position);
                Ray ray = UnityHelpersShared.GetRayFromMouse();
                if (startPlane.Raycast(ray, out float enter))
                {
                    dragging = true;
                    previousHit = ray.origin + ray.direction * enter;
                    // All faces are highlighted during a uniform scale.
                    boxPlanes.ForEach(p => p.ToggleSelect(true));
                }
            }

            if (dragging && Input.GetMouseButton(0))
            {
                Ray ray = UnityHelpersShared.GetRayFromMouse();
                if (startPlane.Raycast(ray, out float enter))
                {
                    currentHit = ray.origin + ray.direction * enter;
                    // Positive when the cursor moves away from the box centre within the drag
                    // plane, negative when it moves toward it.
                    float scaleValue = Vector3.Dot(currentHit - previousHit, (currentHit - boxTransform.position).normalized);

                    Vector3 localScaleBefore = boxTransform.localScale;
                    // The factor is 0.65 times the larger of 10 and the square root of the scale
                    // vector's length. Example: scale (10, 10, 10) has length about 17.3 and root
                    // about 4.2, so the factor is 6.5. Adding along the normalized scale keeps the
                    // proportions.
                    float motionSpeed = 0.65f * Mathf.Max(10.0f, Mathf.Sqrt(boxTransform.localScale.magnitude));
                    boxTransform.localScale += motionSpeed * scaleValue * boxTransform.localScale.normalized;

                    //to not scale infinitively small
                    if (Mathf.Min(boxTransform.localScale.x, boxTransform.localScale.y, boxTransform.localScale.z) < minSize)
                    {
                        // Instead of dropping below minSize, the previous size is rescaled so its
                        // smallest extent becomes 1. Example: (2, 4, 8) becomes (1, 2, 4). If the
                        // previous smallest extent was zero, a unit cube is used.
                        float minDim = Mathf.Min(localScaleBefore.x, localScaleBefore.y, localScaleBefore.z);
                        if (minDim == 0)
                        {
                            boxTransform.localScale = minSizeVec;
                        }
                        else
                        {
                            boxTransform.localScale = localScaleBefore / minDim;
                        }
                    }

                    CutByBox();

                    previousHit = currentHit;
                }
            }

            if (dragging && Input.GetMouseButtonUp(0))
            {
                dragging = false;

                SetPivotInBoxCenter();

                ClearSelection();
                UndoRedo3D.Instance.NotifySectionCutChanged();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Turns the box so that the face best matching the surface normal under the cursor points
    /// along that normal, then re-cuts. The normal is flipped when a back face was hit.
    /// </summary>
    private void RotateOnFaceUnderMouse()
    {
        if (UnityHelpersShared.Raycast(UnityHelpersShared.GetRayFromMouse(), out Vector3 point, out Vector3 normal, out bool isBackFace, UnityHelpersShared.Camera3d.farClipPlane, Clicks3DHelperShared.maskOnlyScene, SettingsServiceBase.ignoreTransparentOnClick))
        {
            normal = isBackFace ? -normal : normal;
            RotateOnDirection(normal, false);
            CutByBox();
        }
    }

    /// <summary>
    /// Uses the normal of the last scene click with its vertical part removed, so only the box's
    /// heading changes.
    /// </summary>
    private void RotateOnLastClickNormal(bool enlarge)
    {
        Hit3D lastClick = Clicks3DHelperShared.lastSceneClick;
        if (lastClick != null)
        {
            Vector3 n = lastClick.normal;
            n.y = 0;
            //to fix wall case where n.y == 0
            if (n == Vector3.zero)
            {
                n = Vector3.forward;
            }
            n.Normalize();
            RotateOnDirection(n, enlarge);
        }
    }

    /// <summary>
    /// Picks the face whose outward normal is closest to the target direction. It then applies the
    /// shortest rotation that turns that face's normal onto the target, composed onto the current
    /// rotation.
    /// </summary>
    private void RotateOnDirection(Vector3 normal, bool enlarge)
    {
        normal = normal.normalized;

        float dot = float.MinValue;
        SectionPlane forwardMostPlane = boxPlanes[0];
        foreach (var p in boxPlanes)
        {
            float plNormalDot = Vector3.Dot(p.tm.forward, normal);
            if (plNormalDot > dot)
            {
                dot = plNormalDot;
                forwardMostPlane = p;
            }
        }

        Quaternion toRot = Quaternion.FromToRotation(forwardMostPlane.tm.forward, normal);

        boxTransform.rotation = toRot * boxTransform.rotation;

        // With enlarge, the x and z extents grow so the turned box covers its previous footprint.
        // Each new half extent becomes x cos a + z sin a or z cos a + x sin a, where a is the yaw
        // of the applied turn folded into 0 to 180 degrees. Example: a 10 by 10 footprint turned
        // 30 degrees gets shifts of about 1.83, so each side grows by about 3.66.
        if (enlarge)
        {
            //correct for perpendicular shifted normal like (1, 1, 0)
            float rotY = toRot.eulerAngles.y;
            if (rotY > 180f)
            {
                rotY = 360f - rotY;
            }
            // A yaw above 45 degrees is only logged, and the calculation continues.
            if (rotY > 45f)
            {
                Debug.LogError("Exception RotateOnDirection: calculation error");
            }

            float angle = rotY * Mathf.Deg2Rad;

            float z = boxTransform.localScale.z * .5f;
            float x = boxTransform.localScale.x * .5f;
            float abs = Mathf.Abs(angle);
            float sin = Mathf.Sin(abs);
            float cos = Mathf.Cos(abs);

            float shiftZ = z * (cos - 1) + x * sin;
            float shiftX = x * (cos - 1) + z * sin;

            // A negative shift would mean shrinking the turned box; in that case the size is left
            // unchanged and an error is logged.
            if (shiftZ >= 0 && shiftX >= 0)
            {
                boxTransform.localScale += new Vector3(2 * shiftX, 0, 2 * shiftZ);
            }
            else
            {
                Debug.LogError("Exception RotateOnDirection: calculation error");
            }
        }
    }

    /// <summary>
    /// Rotates the box by dragging on one face. Once the cursor has moved more than 15 pixels, a
    /// rotation axis face and a screen direction are fixed for the rest of the drag. Further motion
    /// turns the box about that face's normal. When the face's right axis comes within 4 degrees of
    /// one of the directions from CalculateSnapVectors, the turn snaps onto it and the corner
    /// markers appear.
    /// </summary>
    IEnumerator RotationUpdate()
    {
        SectionPlane selectedPlane = null;
        Vector3 startHit = Vector3.zero;
        Vector2 firstTouch = Vector2.zero;
        Vector2 currentTouch = Vector2.zero;
        Vector2 previousTouch = Vector2.zero;

        // Degrees of rotation per full screen diagonal of mouse travel.
        float sensivity = 600;

        var rotateStartTresholdPixels = 15;
        SectionPlane rotatePlane = null;
        Vector3 rotateVector = Vector3.zero;

        float snapAngle = 4;
        var snapVectors = new List<Vector3>();
        // One snap direction per 90 degrees, so four in a full turn.
        int snapAnglesIn90 = 1;
        bool snapped = false;

        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0) && !SingletonShared<IPlatformSpecific>.Instance.IsAnyElementHovered)
            #region if plane had been selected
            {
                firstTouch = UnityHelpersShared.Camera3dMousePosition;
                selectedPlane = RaycastOnBoxObject(firstTouch, out RaycastHit hit);

                if (selectedPlane != null)
                {
                    dragging = true;
                    startHit = hit.point;
                    SelectPlane(selectedPlane);
                }
            }
            #endregion

            #region raycast on plane and calculate rotateVector
            //raycast on plane and calculate rotateVector
            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                if (rotatePlane == null)
                {
                    var pl = new Plane(selectedPlane.tm.forward, selectedPlane.tm.position);
                    currentTouch = UnityHelpersShared.Camera3dMousePosition;
                    var ray = UnityHelpersShared.Camera3d.ScreenPointToRay(currentTouch);
                    // The axis is chosen only after the cursor passes the pixel threshold and its
                    // ray meets the grabbed face's plane. Until then the held branch does nothing
                    // but re-cut.
                    if (((currentTouch - firstTouch).magnitude > rotateStartTresholdPixels) && pl.Raycast(ray, out float distance))
                    {
                        var currentHit = ray.origin + ray.direction * distance;
                        var deltaPos = currentHit - startHit;

                        var planesSorted = SortPlanesByDot(deltaPos);

                        // The list is sorted ascending by PlaneMesure, so index 4 is the face with
                        // the second-largest signed, screen-projected share of the drag. Its
                        // normal becomes the rotation axis for the rest of the drag.
                        rotatePlane = planesSorted[4];

                        //check collinear of forward and right
                        var dotproduct = Vector3.Dot(selectedPlane.tm.right, rotatePlane.tm.forward);
                        var dotproductabs = Mathf.Abs(dotproduct);
                        // rotateVector takes the grabbed face's right axis when that axis is
                        // nearly perpendicular to the rotation axis (dot below 0.1), and its up
                        // axis otherwise. The sign test that follows, using the centre-to-face
                        // offset crossed with it, decides its direction.
                        if (dotproductabs < 0.1)
                        {
                            rotateVector = selectedPlane.tm.right;
                        }
                        else
                        {
                            rotateVector = selectedPlane.tm.up;
                        }
                        var planeNormal = (selectedPlane.tm.position - boxTransform.position);
                        var sign = Mathf.Sign(Vector3.Dot(rotatePlane.tm.forward, Vector3.Cross(planeNormal, rotateVector)));
                        if (sign < 0)
                        {
                            rotateVector = -rotateVector;
                        }
                        // Converted to a screen-space direction by projecting one unit along it
                        // from the hit point. The sign of each angle later comes from the mouse
                        // delta's dot product with this direction.
                        rotateVector = (Vector3)UnityHelpersShared.Camera3d.WorldToScreenPoint(currentHit + rotateVector) - (Vector3)UnityHelpersShared.Camera3d.WorldToScreenPoint(currentHit);

                        rotateVector.z = 0;

                        previousTouch = currentTouch;

                        snapVectors = CalculateSnapVectors(rotatePlane, snapAnglesIn90);
                    }
                }
                else
                {
                    currentTouch = UnityHelpersShared.Camera3dMousePosition;
                    Vector2 delta = currentTouch - previousTouch;
                    // Example: an 11-pixel move on a 2203-pixel diagonal gives about 3 degrees,
                    // signed by whether the move follows rotateVector on screen.
                    float angle = sensivity * delta.magnitude / screenDiag * Mathf.Sign(Vector2.Dot(rotateVector, delta));
                    // While snapped, moves of up to 4 degrees are ignored. Because previousTouch
                    // is not advanced while staying snapped, mouse travel accumulates until it
                    // exceeds the snap angle and breaks free.
                    if (!snapped || (Mathf.Abs(angle) > snapAngle)) { boxTransform.Rotate(rotatePlane.tm.forward, angle); }
                    // After any free rotation, the face's right axis is tested against the snap
                    // directions. When it is within 4 degrees, the box is turned the rest of the
                    // way, with the sign taken from which side of the snap direction the axis lies
                    // on.
                    if (FindClosestSnapVector(rotatePlane.tm.right, snapVectors, snapAngle, out var vct, out float snapDelta))
                    {
                        //vct, snapDelta is the snapvector of closest snapped axis and deltaangle of current rotation to it
                        snapDelta *= Mathf.Sign(Vector3.Dot(Vector3.Cross(rotatePlane.tm.right, vct), rotatePlane.tm.forward));
                        boxTransform.Rotate(rotatePlane.tm.forward, snapDelta);
                        
                        //if don't move around snapangle, start rotating from actual position, else, start rotating from angle where snap happenned
                        if (!snapped)
                        {
                            previousTouch = currentTouch;
                        }

                        snapContainer.SetActive(true);
                        snapped = true;
                    }
                    else
                    {
                        previousTouch = currentTouch;
                        snapped = false;
                        snapContainer.SetActive(false);
                    }
                }

                if (snapped)
                {
                    var localScale = boxTransform.localScale;
                    var index = 0;
                    // The eight sign combinations place one marker at each corner of the rotated
                    // box, indices 0 to 7 matching the markers created in Awake. Each marker is
                    // then passed to SectionPlaneModel.RecalculateSize with the camera position.
                    for (int x = -1; x <= 1; x += 2)
                        for (int y = -1; y <= 1; y += 2)
                            for (int z = -1; z <= 1; z += 2)
                            {
                                snapGizmos[index].transform.position = boxTransform.position + boxTransform.rotation * new Vector3(x * localScale.x, y * localScale.y, z * localScale.z) * 0.5f;
                                SectionPlaneModel.RecalculateSize(mainCameraTransform.position, snapGizmos[index].transform);
                                index++;
                            }
                }

                CutByBox();
            }
            #endregion

            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                // On release the markers hide and the axis is forgotten, so the next drag picks a
                // new one.
                snapContainer.SetActive(false);
                snapped = false;
                dragging = false;

                selectedPlane = null;
                rotatePlane = null;

                SetPivotInBoxCenter();

                ClearSelection();
                UndoRedo3D.Instance.NotifySectionCutChanged();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Sorts a copy and leaves boxPlanes in its fixed index order.
    /// </summary>
    private List<SectionPlane> SortPlanesByDot(Vector3 deltaDir)
    {
        var sortedPlanes = new List<SectionPlane>();
        sortedPlanes.AddRange(boxPlanes);
        sortedPlanes.Sort((a, b) => PlaneMesure(a, deltaDir).CompareTo(PlaneMesure(b, deltaDir)));
        return sortedPlanes;
    }

    //plane with lowest mesure should be rotated to
    private float PlaneMesure(SectionPlane p, Vector3 deltaDir)
    {
        // The face normal's share of the drag, with the part along the camera's view direction
        // removed. Its length says how far the drag appears to go along that normal on screen,
        // signed by whether it goes with or against the normal.
        float dotPlaneForwardToDeltaDir = Vector3.Dot(p.tm.forward, deltaDir);
        var deltaprojectionOnPlaneNormal = p.tm.forward * dotPlaneForwardToDeltaDir;
        var projection = deltaprojectionOnPlaneNormal - mainCameraTransform.forward * Vector3.Dot(mainCameraTransform.forward, deltaprojectionOnPlaneNormal);
        return projection.magnitude * Mathf.Sign(dotPlaneForwardToDeltaDir);
    }

    /// <summary>
    /// Snap vectors are vectors that lie on the specified rotateplane and evenly cover it's rotation with snapvectors
    /// </summary>
    private List<Vector3> CalculateSnapVectors(SectionPlane rotatePlane, int snapsIn90 = 1)
    {
        var axes = new Vector3[]
            {
                new Vector3(1, 0, 0),
                new Vector3(-1, 0, 0),
                new Vector3(0, 1, 0),
                new Vector3(0, -1, 0),
                new Vector3(0, 0, 1),
                new Vector3(0, 0, -1)
            };
        
        // The world axis least aligned with the rotation axis gives the starting direction; with
        // the strict comparison, earlier axes win ties.
        float min = 1f;
        var closestAxis = axes[0];
        for (int i = 0; i < axes.Length; i++)
        {
            var dot = Mathf.Abs(Vector3.Dot(rotatePlane.tm.forward, axes[i]));
            if (dot < min)
            {
                min = dot;
                closestAxis = axes[i];
            }
        }

        var snapVectors = new List<Vector3>();

        // The double cross product gives the part of that world axis perpendicular to the rotation
        // axis, with its sign flipped. Example: rotation axis (0, 0, 1) and world x give (-1, 0,
        // 0).
        var zeroVector = Vector3.Cross(Vector3.Cross(closestAxis, rotatePlane.tm.forward), rotatePlane.tm.forward);
        zeroVector.Normalize();
        snapVectors.Add(zeroVector);

        // Each further vector is the previous one turned by 90/snapsIn90 degrees about the
        // rotation axis, giving 4 * snapsIn90 vectors in all. With the default of 1 they are 90
        // degrees apart.
        var rotation = Quaternion.AngleAxis(90f/snapsIn90, rotatePlane.tm.forward);
        var numSnaps = snapsIn90 * 4;
        for (int i = 0; i < numSnaps-1; i++)
        {
            var rotvec = rotation * snapVectors[i];
            snapVectors.Add(rotvec);
        }

        return snapVectors;
    }

    /// <summary>
    /// Takes in a normalized vector and a list of snap vectors, finds vector closest to input vector, then returns delta angle between input and returned 
    /// </summary>
    private bool FindClosestSnapVector(Vector3 vNormalized, List<Vector3> snapVectors, float snapDegrees, out Vector3 snapVector, out float delta)
    {
        // Returns the first snap vector within snapDegrees of the input rather than searching for
        // the closest. With four vectors 90 degrees apart and a 4-degree threshold, at most one
        // can qualify. delta is the unsigned angle in degrees.
        float rad = snapDegrees * Mathf.Deg2Rad;
        var dotTresh = Mathf.Cos(rad);
        for (int i = 0; i < snapVectors.Count; i++)
        {
            var dot = Vector3.Dot(snapVectors[i], vNormalized);
            if (dot > dotTresh) 
            {
                // The clamp keeps Acos valid when rounding pushes the dot product just past 1.
                var snappedRad = Mathf.Acos(Mathf.Clamp(dot, -1f, 1f));
                    
                delta = Mathf.Abs(snappedRad) * Mathf.Rad2Deg;
                snapVector = snapVectors[i];
                return true;
            }
        }
        delta = 0f;
        snapVector = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Rounds an angle to the nearest multiple of 90 and reports whether it lies within 10 degrees
    /// of it without already being on it. Example: 83 gives 90 and true, 90 gives false, and 60
    /// rounds to 90 but returns false.
    /// </summary>
    private bool SnapAngle(float angle, out float snapped)
    {
        float step = 90;
        snapped = (float)Mathf.Round(angle / step) * step;
        if (Mathf.Approximately(angle, snapped))
        {
            return false;
        }
        return Mathf.Abs(angle - snapped) < 10;
    }

    /// <summary>
    /// Picks the face under the cursor, highlights it alone and returns it, with the hit point in
    /// hitpoint. On a miss, hitpoint stays zero and highlighting is unchanged.
    /// </summary>
    private SectionPlane SelectPlaneByRayCast(out Vector3 hitpoint)
    {
        hitpoint = Vector3.zero;
        SectionPlane selectedPlane = RaycastOnBoxObject(UnityHelpersShared.Camera3dMousePosition, out RaycastHit hit);

        if (selectedPlane != null)
        {
            hitpoint = hit.point;
            SelectPlane(selectedPlane);
        }

        return selectedPlane;
    }

    /// <summary>
    /// Returns null when there is no 3D camera or when nothing on the face layer is hit.
    /// </summary>
    private SectionPlane RaycastOnBoxObject(Vector3 screenPos, out RaycastHit hit)
    {
        if (UnityHelpersShared.Camera3d == null)
        {
            hit = default;
            return null;
        }

        Ray ray = UnityHelpersShared.Camera3d.ScreenPointToRay(screenPos);

        // With the camera inside the box's axis-aligned bounds, the ray is reversed to start at
        // the far clip distance and travel back toward the camera. It therefore reaches the face
        // the cursor points at from that face's outer side.
        if (boxCollider.bounds.Contains(mainCameraTransform.position))
        {
            ray.origin = ray.GetPoint(UnityHelpersShared.Camera3d.farClipPlane);
            ray.direction = -ray.direction;
        }

        if (Physics.Raycast(ray, out hit, UnityHelpersShared.Camera3d.farClipPlane, 1 << layerSectionCut))
        {
            Vector3 normal = hit.normal;

            for (int i = 0; i < boxPlanes.Count; i++)
            {
                var boxPlane = boxPlanes[i];
                // In two-plane and backface modes, the face is identified by its own collider.
                // Otherwise it is the first face whose normal lies within about 26 degrees of the
                // hit normal (dot above 0.9).
                if (moveMode == MoveMode.TWO_PLANES || moveMode == MoveMode.BACKFACES)
                {
                    if (boxPlane.IsThisCollider(hit.collider))
                    {
                        return boxPlane;
                    }
                }
                else
                {
                    if (Vector3.Dot(boxPlane.tm.forward, normal) > 0.9)
                    {
                        return boxPlane;
                    }
                }
            }
            Debug.LogError("where is the plane?");
            return null;
        }
        return null;
    }

    /// <summary>
    /// True when the camera is inside the box bounds, whatever the cursor points at. Otherwise true
    /// when the mouse ray hits anything on the face layer.
    /// </summary>
    private bool IsMouseOnBox()
    {
        if (UnityHelpersShared.Camera3d == null)
        {
            return false;
        }
        Ray ray = UnityHelpersShared.GetRayFromMouse();

        Bounds bounds = boxCollider.bounds;
        if (bounds.Contains(mainCameraTransform.position))
        {
            return true;
        }

        return Physics.Raycast(ray, out RaycastHit hit, UnityHelpersShared.Camera3d.farClipPlane, 1 << layerSectionCut);
    }

    /// <summary>
    /// Finds where the mouse ray comes closest to the line through previousHit along the face
    /// normal. The plane built from the double cross product contains the mouse ray and the
    /// direction perpendicular to both the ray and the face normal. Intersecting the face-normal
    /// line with this plane gives the point on that line nearest the ray.
    /// </summary>
    private bool GetDeltaByMousePos(Transform selectedPlane, Vector3 previousHit, out Vector3 currentHit)
    {
        currentHit = Vector3.zero;
        bool hasError = false;

        Ray ray = UnityHelpersShared.GetRayFromMouse();
        // p.s. mouse ray
        Vector3 normal = Vector3.Cross(Vector3.Cross(selectedPlane.forward, ray.direction), ray.direction).normalized;

        float distance = -Vector3.Dot(normal, ray.origin);

        Plane sectionPlane = new Plane(normal, distance);
        // The line's origin is pulled back 1000 units so that points behind previousHit still give
        // a positive entry distance. False is returned when the ray runs parallel to the face
        // normal, or when the point lies more than 1000 units behind.
        Ray planeRay = new Ray(previousHit - 1000 * selectedPlane.forward, selectedPlane.forward);
        if (sectionPlane.Raycast(planeRay, out float enter))
        {
            currentHit = planeRay.origin + planeRay.direction * enter;
        }
        else
        {
            hasError = true;
        }

        return !hasError;
    }

    /// <summary>
    /// Sets the camera orbit point to the box centre through SetOrbitPoint.
    /// </summary>
    private void SetPivotInBoxCenter()
    {
        SetOrbitPoint(boxTransform.position);
    }

    /// <summary>
    /// Sends the current six face planes to the builder. Even faces give a normal and an offset;
    /// odd faces give only an offset, being parallel to their partner with the opposite normal.
    /// Each offset is minus the dot of the face centre with its outward normal, so points on the
    /// face satisfy n·x + d = 0. Also marks the box as no longer just cleared.
    /// </summary>
    private void CutByBox(bool silently = false)
    {
        if (builder != null)
        {
            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(CUT_BOX);
            }
            builder.SetClippingCube(
                boxPlanes[0].tm.forward, -Vector3.Dot(boxPlanes[0].tm.position, boxPlanes[0].tm.forward),
                -Vector3.Dot(boxPlanes[1].tm.position, boxPlanes[1].tm.forward),
                boxPlanes[2].tm.forward, -Vector3.Dot(boxPlanes[2].tm.position, boxPlanes[2].tm.forward),
                -Vector3.Dot(boxPlanes[3].tm.position, boxPlanes[3].tm.forward),
                boxPlanes[4].tm.forward, -Vector3.Dot(boxPlanes[4].tm.position, boxPlanes[4].tm.forward),
                -Vector3.Dot(boxPlanes[5].tm.position, boxPlanes[5].tm.forward),
                silently);
        }

        DisableScreenshot.Call();
        JustCleared.Value = false;
    }

    /// <summary>
    /// Places an axis-aligned cube where the view centre meets the scene, or 50 units ahead when
    /// nothing is hit. Its side is 3 times the square root of the distance. Example: a hit 25 units
    /// away gives a side of 15.
    /// </summary>
    private void PositionBoxAtScreenCenter()
    {
        Vector3 translation;

        if (UnityHelpersShared.Raycast(UnityHelpersShared.GetCameraForwardRay().Value, out Vector3 point, UnityHelpersShared.Camera3d.farClipPlane, layerScene))
        {
            translation = point - mainCameraTransform.position;
        }
        else
        {
            translation = 50 * mainCameraTransform.forward;
        }
        boxTransform.position = mainCameraTransform.position + translation;
        boxTransform.rotation = Quaternion.identity;

        float boxSizeValue = 3 * Mathf.Sqrt(translation.magnitude);
        boxTransform.localScale = new Vector3(boxSizeValue, boxSizeValue, boxSizeValue);
        JustCleared.Value = false;
    }

    /// <summary>
    /// Creates the box and its six faces once. Each face sits half a unit along its axis with its
    /// forward pointing outward, so the parent's scale stretches this unit cube into the box.
    /// </summary>
    private void CreateBox()
    {
        box = UnityEngine.Object.Instantiate(boxPrefab.gameObject);
        boxCollider = box.GetComponent<BoxCollider>();
        boxTransform = box.transform;
        box.name = "SectionBox";

        var vectors = new List<Vector3>();
        vectors.Add(new Vector3(1, 0, 0));
        vectors.Add(new Vector3(-1, 0, 0));
        vectors.Add(new Vector3(0, 1, 0));
        vectors.Add(new Vector3(0, -1, 0));
        vectors.Add(new Vector3(0, 0, 1));
        vectors.Add(new Vector3(0, 0, -1));
        foreach (var vector in vectors)
        {
            var plane = CreatePlaneWithBorder();
            Transform tm = plane.tm;
            tm.parent = boxTransform;
            tm.localPosition = vector * .5f;
            tm.forward = vector;
            // scaleValue keeps only this face's axis, so a dot product with the box scale reads
            // the extent along it.
            plane.scaleValue = new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
            boxPlanes.Add(plane);
        }

        IsControlsVisible = new AnyTrueProps
        (
            SceneBuilder.IsBoxCutPresentProp,
            new AllTrueProps
            (
                IsInteractableProp,
                new PropertyNot(JustCleared)
            )
        );

        // The handler runs once immediately, so the box starts shown or hidden according to the
        // current state.
        IsControlsVisible.SetHandlerAndCall(visible =>
        {
            box.SetActive(visible);
        });
    }

    /// <summary>
    /// Builds one face from two parts. The fill quad lies on the face layer, and its triangles are
    /// listed twice in opposite winding so it shows from both sides. A child copy drawn as a closed
    /// line strip through the four corners forms the border. Both are wrapped in a SectionPlane,
    /// which adds the collider.
    /// </summary>
    private SectionPlane CreatePlaneWithBorder()
    {
        GameObject basePlane = new GameObject("plane");
        basePlane.layer = layerSectionCut;
        var filter = basePlane.AddComponent<MeshFilter>();
        filter.mesh = SectionPlaneModel.CreatePlane();
        filter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };
        var meshRenderer = basePlane.AddComponent<MeshRenderer>();
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        meshRenderer.material.shader = Shader.Find("Evvirel/SectionPlane");
        Color color = Color.green;
        color.a = planeAlpha;
        meshRenderer.material.color = color;

        GameObject basePlane2 = UnityEngine.Object.Instantiate(basePlane);
        // The border copy is parented to the fill quad so that it follows the face transform.
        basePlane2.transform.parent = basePlane.transform;

        MeshFilter meshFilter = basePlane2.GetComponent<MeshFilter>();
        meshFilter.mesh.SetIndices(new int[]{ 0, 1, 2, 3, 0}, MeshTopology.LineStrip, 0);
        Color op = Color.green;
        op.a = NotSelectedBorderAlpha;
        MeshRenderer meshRenderer1 = basePlane2.GetComponent<MeshRenderer>();
        meshRenderer1.material.color = op;

        return new SectionPlane(basePlane, meshRenderer, meshRenderer1);
    }

    /// <summary>
    /// Fits the box to the bounds, cuts, recentres the orbit pivot and records the change for undo,
    /// in that order.
    /// </summary>
    public void CutObjectsByBox(Vector3 min, Vector3 max, bool useLastClickToRotate = false)
    {
        PositionBoxByMinMax(min, max, useLastClickToRotate);
        CutByBox();
        SetPivotInBoxCenter();
        UndoRedo3D.Instance.NotifySectionCutChanged();
    }

    /// <summary>
    /// The box starts axis-aligned with the size of the bounds. With useLastClickToRotate, it is
    /// then turned to the last click's heading and enlarged to cover its original footprint.
    /// </summary>
    private void PositionBoxByMinMax(Vector3 min, Vector3 max, bool useLastClickToRotate)
    {
        boxTransform.position = (min + max) * .5f;
        boxTransform.rotation = Quaternion.identity;
        Vector3 size = max - min;
        boxTransform.localScale = new Vector3(size.x, size.y, size.z);

        if (useLastClickToRotate)
        {
            RotateOnLastClickNormal(true);
        }
    }

    private void ClearSelection()
    {
        SelectPlane(null);
    }

    /// <summary>
    /// Highlights only the given face; null highlights none.
    /// </summary>
    private void SelectPlane(SectionPlane plane)
    {
        boxPlanes.ForEach(p => p.ToggleSelect(p == plane));
    }

    /// <summary>
    /// One face of the box: its transform, the axis mask used to read and change the box extent,
    /// the fill and border renderers, and a thin trigger collider. The collider starts disabled and
    /// is switched only through ToggleCollider.
    /// </summary>
    private class SectionPlane
    {
        public Transform tm;
        public Vector3 scaleValue;
        private MeshRenderer meshRenderer;
        private MeshRenderer meshRendererBorders;
        private Collider collider;

        public SectionPlane(GameObject plane, MeshRenderer meshRenderer, MeshRenderer meshRendererBorders)
        {
            tm = plane.transform;
            var col = plane.AddComponent<BoxCollider>();
            // A thin slab over the unit quad, scaled with the box through its parent.
            col.size = new Vector3(1, 1, 0.05f);
            col.enabled = false;
            col.isTrigger = true;
            collider = col;

            this.meshRenderer = meshRenderer;
            this.meshRendererBorders = meshRendererBorders;
        }

        /// <summary>
        /// Transparent hides the fill and uses a different green for the border; either way the
        /// border keeps the unselected alpha.
        /// </summary>
        public void ToggleMode(bool transparent)
        {
            meshRenderer.enabled = !transparent;

            Color board = transparent ? ColorsDef.FromInt(100, 192, 42) : Color.green;
            board.a = NotSelectedBorderAlpha;
            meshRendererBorders.material.color = board;
        }

        public void ToggleCollider(bool active)
        {
            collider.enabled = active;
        }

        /// <summary>
        /// A selected face turns blue with an opaque border; the others are green with a faint
        /// border. The fill keeps planeAlpha in both cases, and this replaces any border colour set
        /// by ToggleMode.
        /// </summary>
        public void ToggleSelect(bool select)
        {
            Color color = select ? Color.blue : Color.green;
            color.a = select ? SelectedBorderAlpha : NotSelectedBorderAlpha;
            meshRendererBorders.material.color = color;

            color = select ? Color.blue : Color.green;
            color.a = planeAlpha;

            meshRenderer.material.color = color;
        }

        public bool IsThisCollider(Collider collider)
        {
            return this.collider == collider;
        }
    }
}
