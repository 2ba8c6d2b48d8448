/*
 * Draws a rubber-band rectangle over the 3D camera area and turns it into a scene selection.
 * Gesture handlers forward presses and drags to SelectBoxManager. The manager tracks the drag in
 * IsDragging, startPos and lastTotalDelta, sizes the UI box, and turns camera navigation off while
 * a box drag is under way. When a drag finishes without cancel, the four box corners become camera
 * rays. Those rays become bounding planes, which are combined with the camera frustum and any
 * clipping planes. The result is queued as a scene operation that calls
 * TreeModel.SetSelectionAsync. The box works while Ctrl is held, where allowed, or while
 * IsActiveOutside is set.
 */
using System;
using AppOp = vim.AppOp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon;
using amazon.lib;
using aux;
using JetBrains.Annotations;
using settings;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Unity.Mathematics;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;


namespace SelectBox {
    /// <summary>
    /// Holds the geometry for a box selection. Null inputs become empty arrays, and AllPlanes lists
    /// the box planes followed by the clipping planes.
    /// </summary>
    public class SelectBoxContours {
        public Ray[] BoxRays { get; }
        public Plane[] BoxPlanes { get; }
        public Plane[] ClippingPlanes { get; }

        public Plane[] AllPlanes { get; }

        public SelectBoxContours(IReadOnlyList<Plane> boxPlanes, IReadOnlyList<Plane> clippingPlanes) :
            this(null, boxPlanes, clippingPlanes)
        { }

        public SelectBoxContours(IReadOnlyList<Ray> boxRays, IReadOnlyList<Plane> boxPlanes, IReadOnlyList<Plane> clippingPlanes){
            BoxRays = boxRays?.ToArray() ?? Array.Empty<Ray>();
            BoxPlanes = boxPlanes?.ToArray() ?? Array.Empty<Plane>();
            ClippingPlanes = clippingPlanes?.ToArray() ?? Array.Empty<Plane>();
            AllPlanes = BoxPlanes.Concat(ClippingPlanes).ToArray();
        }
    }

    public class SelectBoxManager : MonoBehaviour {
        [SerializeField] private RectTransform boxRect;
        [SerializeField] private Image borderImage;
        [SerializeField] private Sprite rightToLeftBorder;
        [SerializeField] private Sprite leftToRightBorder;

        public static SelectBoxManager Instance => Singleton<SelectBoxManager>.Instance;
        public static bool Exists => Singleton<SelectBoxManager>.IsInstantiated();

        private static ApplicationOptionsBase CurrentSettings => SettingsServiceBase.Instance.CurrentSettings;

        /// <summary>
        /// The Ctrl shortcut is not offered in the Naviswork navigation mode, and GetHotkeyName
        /// then returns null.
        /// </summary>
        private static bool IsCtrlAvailable => CurrentSettings.NavigationMode != NavigationModeEnum.Naviswork;
        private static bool IsCtrlActivated => IsCtrlAvailable && InputHelper.IsAnyControlPressed;

        private static Rect CameraAreaRect {
            get {
                var rect = CameraArea.Instance.GetCurrentRectInScreen_BottomY0();
                return new Rect(rect.position, rect.size);
            }
        }

        /// <summary>
        /// Set from outside to enable the box without Ctrl; only this class reads it.
        /// </summary>
        public bool IsActiveOutside { private get; set; }
        public bool IsDragging { get; private set; }

        public bool IsDraggingOrCanBeStarted => IsDragging || CanBeStarted;

        /// <summary>
        /// True while the left button is held over the camera area in a state where the box may
        /// start, even before any drag has begun.
        /// </summary>
        private bool CanBeStarted => Input.GetMouseButton(0) && IsActiveAndInCameraRect(UnityHelpersShared.UiMousePosition);

        // ReSharper disable once InconsistentNaming
        public event Action OnSelectionSucceed;

        private List<IGestureHandler2> boxHandlers;
        /// <summary>
        /// Whether the current drag was started through Ctrl rather than IsActiveOutside;
        /// CompleteDragging clears it.
        /// </summary>
        private bool wasActivatedByCtrl;
        private Vector2 startPos;
        private Vector2 lastTotalDelta;

        private void OnEnable() => HideBox();

        [CanBeNull]
        public static string GetHotkeyName() {
            var modifierName = UIHelperShared.LocalizeModifier(KeyCode.LeftControl);
            var localizedString = "Multiselect.SelectBox.ContextMenu.Hotkey".LocalizeString();
            return IsCtrlAvailable ? string.Format(localizedString, modifierName) : null;
        }

        public IGestureHandler2 GetGestureHandler2(Func<bool> blockerFunc = null) => new GestureHandler2(this, blockerFunc);
        public IGestureHandler3D GetGestureHandler3D(Func<bool> blockerFunc = null) => new GestureHandler3D(this, blockerFunc);

        /// <summary>
        /// A press inside the active camera area already counts as dragging and disables
        /// navigation, but the box is only shown once DragStart runs.
        /// </summary>
        private bool MouseDown(Vector2 mouse) {
            if (IsActiveAndInCameraRect(mouse)) {
                IsDragging = true;
                EnableNavigation(false);
            } else IsDragging = false;

            return IsDragging;
        }

        private void MouseUp() {
            CompleteDragging();
        }

        /// <summary>
        /// A drag that starts outside the active area ends any drag begun by MouseDown, which
        /// restores navigation. A valid start records the anchor point and shows an empty box
        /// there.
        /// </summary>
        private bool DragStart(Vector2 mouseFrom) {
            var isActive = IsActiveAndInCameraRect(mouseFrom);
            if (!isActive) CompleteDragging();
            IsDragging = isActive;
            if (IsDragging) {
                wasActivatedByCtrl = IsCtrlActivated && !IsActiveOutside;
                startPos = mouseFrom;
                ShowBoxAt(startPos);
            }

            return IsDragging;
        }

        /// <summary>
        /// The current point is clamped to the camera area first, so neither the box nor the later
        /// selection reaches past the viewport edges.
        /// </summary>
        private void Drag(Vector2 mouseFrom) {
            lastTotalDelta = ClampPointInCameraArea(mouseFrom) - startPos;
            SetBoxSize(lastTotalDelta);
        }

        private void FinishDrag(bool canceled) {
            // The selection runs in the background, with exceptions passed to HandleExceptions.
            // The box is hidden right away, without waiting for the selection to finish.
            if (!canceled) ExecuteSelectionAsSceneOperationAsync(startPos, lastTotalDelta).HandleExceptions();
            CompleteDragging();
        }

        private bool IsActiveAndInCameraRect(Vector2 mouse) {
            if (SceneBuilder.Instance?.TreeModel == null) return false;
            var rect = CameraAreaRect;
            return (IsCtrlActivated || IsActiveOutside) && rect.Contains(mouse);
        }

        /// <summary>
        /// Does nothing unless a drag is active, so repeated MouseUp or cancel calls have no
        /// effect.
        /// </summary>
        private void CompleteDragging() {
            if (IsDragging) {
                HideBox();
                EnableNavigation(true);

                IsDragging = false;
                wasActivatedByCtrl = false;
            }
        }

        /// <summary>
        /// Toggles NavigationEnable on the current settings; CompleteDragging turns it back on.
        /// </summary>
        private static void EnableNavigation(bool isEnable) {
            Singleton<SettingsServiceBase>.Instance.CurrentSettings.NavigationEnable = isEnable;
        }

        #region Box size
        private void ShowBoxAt(Vector2 position) {
            boxRect.position = position;
            boxRect.gameObject.SetActive(true);
        }

        /// <summary>
        /// The size is the absolute delta in UI units, and the pivot sits at the start corner, so
        /// the box grows toward the pointer. For example, a delta of (-50, 30) gives size (50, 30)
        /// and pivot (1, 0), and the box extends left and up from the start. The border sprite
        /// follows the horizontal direction.
        /// </summary>
        private void SetBoxSize(Vector2 delta) {
            delta = UnityHelpersShared.AdoptScreenToUI(delta);

            var showOnLeftSide = delta.x > 0;
            boxRect.sizeDelta = new Vector2(Math.Abs(delta.x), Math.Abs(delta.y));
            boxRect.pivot = new Vector2 {
                x = showOnLeftSide ? 0 : 1,
                y = delta.y > 0 ? 0 : 1
            };
            borderImage.sprite = showOnLeftSide ? leftToRightBorder : rightToLeftBorder;
        }

        private void HideBox() {
            boxRect.sizeDelta = Vector2.zero;
            boxRect.gameObject.SetActive(false);
        }
        #endregion

        #region Selection
        /// <summary>
        /// Points outside the area are mapped to the nearest point on the rect through normalized
        /// coordinates. With a camera area of (0, 0, 800, 600), the point (900, -20) normalizes to
        /// about (1.125, -0.033), clamps to (1, 0) and returns (800, 0).
        /// </summary>
        private static Vector2 ClampPointInCameraArea(Vector2 point) {
            var cameraAreaRectScreen = CameraAreaRect;
            if (cameraAreaRectScreen.Contains(point)) return point;

            var normalized = Rect.PointToNormalized(cameraAreaRectScreen, point);
            var normalizedClamped = new Vector2(Mathf.Clamp01(normalized.x), Mathf.Clamp01(normalized.y));
            return Rect.NormalizedToPoint(cameraAreaRectScreen, normalizedClamped);
        }

        /// <summary>
        /// OnSelectionSucceed fires only on an OK result; a cancel or a failure is only logged.
        /// </summary>
        private async Task ExecuteSelectionAsSceneOperationAsync(Vector2 startPos, Vector2 totalDelta) {
            var result = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("SelectBoxManager.Selection",  context => ExecuteSelectionAsync(startPos, totalDelta, context, wasActivatedByCtrl));
            if (result.IsOk) {
                OnSelectionSucceed?.Invoke();
            }
            else if (result.IsUserCancel) {
                Debug.Log("SelectBoxManager.Selection was canceled");
            }
            else {
                Debug.LogError("Something went wrong while SelectBoxManager.Selection");
            }
        }
        
        private static async Task<ResultInfo> ExecuteSelectionAsync(Vector2 startPos, Vector2 totalDelta, AppOp.Context context, bool usedByCtrl) {
            // A drag shorter than one unit in total counts as success and selects nothing. For
            // example, a delta of (0.5, 0.5) has squared length 0.5.
            if (totalDelta.sqrMagnitude < 1) return ResultInfo.Ok;

            // The corners are taken in order around the rectangle and turned into camera rays, so
            // each pair of consecutive rays bounds one side of the box.
            var corners = new[] {
                startPos,                                   //left-down corner
                startPos + new Vector2(0, totalDelta.y),    //left-up corner 
                startPos + new Vector2(totalDelta.x, totalDelta.y), //up-right corner
                startPos + new Vector2(totalDelta.x, 0)     //right-down corner
            }.Select(x => UnityHelpersShared.Camera3d.ScreenPointToRay(UnityHelpersShared.AdoptScreenToCamera(x))).ToArray();
            
            // Starts from the camera frustum. The loop below replaces its first four planes with
            // the box sides and keeps the last two, which are near and far in Unity's order.
            var frustum = new Plane[6];
            GeometryUtility.CalculateFrustumPlanes(UnityHelpersShared.Camera3d, frustum);

            var selectOnlyInside = totalDelta.y > 0;
            var leftToRight = totalDelta.x > 0;
            // Each side plane contains a corner ray and the segment to the next corner's origin.
            // The (i + 1) % n index links the last corner back to the first.
            for (int i = 0, n = corners.Length; i < n; i++) {
                var ray = corners[i];
                var nextRay = corners[(i + 1) % n];
                var v = nextRay.origin - ray.origin;
                var cross = Vector3.Cross(ray.direction, v);
                var plane = new Plane(cross, ray.origin);

                // When dx and dy have the same sign, the corners run clockwise on screen; with
                // opposite signs they run counter-clockwise. Flipping in the first case gives the
                // planes the same orientation for every drag direction.
                if (leftToRight == selectOnlyInside) plane = plane.flipped;
                frustum[i] = plane;
            }

            var clippingPlanes = new List<Plane>(6);
            var sceneBuilder = SceneBuilder.Instance;
            // Clipping planes are flipped and passed along with the box: six for a clipping cube,
            // one for a single clipping plane, and none when clipping is off.
            if (sceneBuilder.Clipping) {
                if (sceneBuilder.IsClippingCube) {
                    clippingPlanes.AddRange(sceneBuilder.clippingBoxPlanes.Select(x => x.flipped));
                }
                else {
                    clippingPlanes.Add(sceneBuilder.ClippingPlane.flipped);
                }
            }

            var contours = new SelectBoxContours(corners, frustum, clippingPlanes);
            var highlightThroughObjects = (bool) CurrentSettings.clickTransparent;
            // A right-to-left drag sets isAddToSelection. Holding Shift separately chooses the ADD
            // selection type.
            var isAddToSelection = !leftToRight;
            var selectionResolutionType = (SelectionResolver.SelectionResolutionType) CurrentSettings.SelectionResolution;

            SceneBuilder.SelectionTypeEnum selectionType;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                const SceneBuilder.SelectionTypeEnum selectionAdd = SceneBuilder.SelectionTypeEnum.ADD;
                selectionType = selectionAdd;
            } else {
                const SceneBuilder.SelectionTypeEnum selectionNormal = SceneBuilder.SelectionTypeEnum.NORMAL;
                selectionType = selectionNormal;
            }

            // Wraps the queued operation's cancellation token in the token type that
            // SetSelectionAsync takes.
            var linkedCancelToken = new SceneBuilder.TreeModelCancelTokenLinked(context.CancellationToken);
            var result = await sceneBuilder.TreeModel.SetSelectionAsync(contours, selectionType, highlightThroughObjects, isAddToSelection, selectionResolutionType, linkedCancelToken);
            // Statistics are sent only after a successful selection, together with the resulting
            // selection count. Any result other than OK or UserCancel becomes ERROR_UNKNOWN.
            switch (result) {
                case SceneBuilder.TreeModelResult.OK:
                    SendStatistics(usedByCtrl, leftToRight, sceneBuilder.TreeModel.CountSelected);
                    return ResultInfo.Ok;
                case SceneBuilder.TreeModelResult.UserCancel:
                    return ResultInfo.UserCancel;
                default:
                    return new ResultInfo(Result.ERROR_UNKNOWN);
            }
        }
        #endregion

        #region Statistics
        /// <summary>
        /// Records the trigger mode, drag direction and selected count as the JSON details of a
        /// SelectBox statistic.
        /// </summary>
        private static void SendStatistics(bool usedByCtrl, bool leftToRight, int objectsCount) {
            const StatActionType action_type = StatActionType.SelectBox;
            var action_details = new System.Text.Json.Nodes.JsonObject {
                ["mode"] = usedByCtrl ? "shortcut" : "dedicated",
                ["direction"] = leftToRight ? "left_to_right" : "right_to_left",
                ["count"] = objectsCount
            };
            Statistics.AddStat(action_type, jsonParams: action_details);
        }
        #endregion

        #region GestureHandlers
            /// <summary>
            /// Receives UI coordinates and converts the point and the delta to screen space before
            /// the shared handling.
            /// </summary>
            sealed class GestureHandler2 : BaseGestureHandler, IGestureHandler2 {
                public GestureHandler2(SelectBoxManager boxManager, Func<bool> blockerFunc) : base(boxManager, blockerFunc) { }

                public override bool PressPrimary(Vector2 mouse) {
                    mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
                    return base.PressPrimary(mouse);
                }
                public override bool DragStart(Vector2 mouseFrom, Vector2 delta) {
                    mouseFrom = UnityHelpersShared.AdoptUIToScreen(mouseFrom);
                    delta = UnityHelpersShared.AdoptUIToScreen(delta);
                    return base.DragStart(mouseFrom, delta);
                }

                public override void Drag(Vector2 mouseFrom, Vector2 delta) {
                    mouseFrom = UnityHelpersShared.AdoptUIToScreen(mouseFrom);
                    delta = UnityHelpersShared.AdoptUIToScreen(delta);
                    base.Drag(mouseFrom, delta);
                }
            }

            sealed class GestureHandler3D : BaseGestureHandler, IGestureHandler3D {
                public GestureHandler3D(SelectBoxManager boxManager, Func<bool> blockerFunc) : base(boxManager, blockerFunc) { }
                /// <summary>
                /// The afterDoubleTap flag is ignored; both calls forward to the base handling.
                /// </summary>
                public bool PressPrimary(Vector2 mouse, bool afterDoubleTap) => PressPrimary(mouse);
                public bool DragStart(Vector2 mouseFrom, Vector2 delta, bool afterDoubleTap) => DragStart(mouseFrom, delta);
            }

            abstract class BaseGestureHandler {
                private readonly SelectBoxManager boxManager;
                private readonly Func<bool> blockerFunc;

                /// <summary>
                /// A null blocker never blocks. Only a press and a drag start consult the blocker,
                /// while drag updates, finish and release always reach the manager so that a
                /// started drag can end.
                /// </summary>
                private bool IsNotBlocked => blockerFunc == null || !blockerFunc();

                protected BaseGestureHandler(SelectBoxManager boxManager, Func<bool> blockerFunc) {
                    this.boxManager = boxManager;
                    this.blockerFunc = blockerFunc;
                }

                public virtual bool PressPrimary(Vector2 mouse) {
                    return IsNotBlocked && boxManager.MouseDown(mouse);
                }
                public void PressUpPrimary() {
                    boxManager.MouseUp();
                }

                public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta) {
                    return IsNotBlocked && boxManager.DragStart(mouseFrom);
                }

                public virtual void Drag(Vector2 mouseFrom, Vector2 delta) {
                    boxManager.Drag(mouseFrom);
                }

                public void FinishDrag(bool canceled) => boxManager.FinishDrag(canceled);

                //abstract interface
                public bool BlockMouseDown(Vector2 lastMouseDownPos) => false;
                /// <summary>
                /// The remaining gestures are not handled here: each one returns false or does
                /// nothing.
                /// </summary>
                public bool Click(Vector2 mouse) => false;
                public bool RightClick(Vector2 mouse) => false;
                public bool DoubleClick(Vector2 mouse) => false;
                public bool Hover(Vector2 mouse) => false;
                public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;
                public void DragSecondary(Vector2 mouseFrom, Vector2 delta) {}
                public void FinishDragSecondary(bool canceled) {}
                public bool Wheel(Vector2 center, float value) => false;
                public bool PanStart(Vector2 mouseFrom, Vector2 delta) => false;
                public void Pan(Vector2 mouseFrom, Vector2 delta) {}
                public void FinishPan() {}
                public bool ZoomGesture(Vector2 center, float value) => false;
            }
        #endregion
    }
}
