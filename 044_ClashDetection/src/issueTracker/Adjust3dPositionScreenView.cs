/*
 * Lets the user place an issue pin in 3D over a bound view model. The pin is shown as a bubble,
 * with a distance slider and done, cancel and reset buttons. Start wires the buttons, slider,
 * gestures and hotkeys once, and they do nothing until Bind supplies a view model and shows the
 * screen. Unbind hides it and drops the model. Dragging or double-clicking the bubble sets the pin
 * position, and the slider moves it along the camera ray. The view mirrors the model's combined
 * position and distance through change events. Slider presses and bubble drags share one flag that
 * blocks camera navigation.
 */
using aux;
using input2;
using markup.create;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace issueTracker
{
    public sealed class Adjust3dPositionScreenView : UIBehaviour, IGestureHandler2, IToggleConsumer
    {
        [SerializeField]
        Canvas canvas;
        [SerializeField]
        RectTransform screenLayoutGroup;

        [Header("Toolbar")]
        [SerializeField]
        Text windowTitleLabel;
        [SerializeField]
        Button doneButton;
        [SerializeField]
        Button cancelButton;

        [Header("Gesture System")]
        [SerializeField]
        GestureSystem2 gestureSystem;
        [SerializeField]
        GUIGesturesHandler5 gestureBlockers;

        [Header("Pin positioning")]
        [SerializeField]
        BubbleHolder bubbleView;
        [SerializeField]
        ZSlider distanceSlider;
        [SerializeField]
        ui6.ToggleButton6 resetPositionButton;

        /// <summary>
        /// Set while the slider is held or the bubble is dragged, and cleared on pointer-up,
        /// FinishDrag and every visibility change, so a gesture cut off by hiding the screen cannot
        /// leave navigation blocked.
        /// </summary>
        bool isUiActiveAndBlocksNavigation = false;
        Adjust3dPositionScreenViewModel viewModel;

        /// <summary>
        /// Used as half the slider range, as the distance per unit of collider enlargement in
        /// RepaintBubble, and as a parameter of the pointer-to-position ray lookup.
        /// </summary>
        const float SLIDER_ISSUE_TO_CAMERA_HALF_RANGE = 10f;

        /// <summary>
        /// Navigation is also blocked while the left button is held over the bubble, before the
        /// gesture system has reported a drag start.
        /// </summary>
        public bool IsNavigationBlocked => isUiActiveAndBlocksNavigation || IsPreparingToDrag;

        protected override void Start()
        {
            // Every listener goes through viewModel?, so clicks and slider moves while unbound are
            // ignored instead of throwing.
            doneButton.onClick.AddListener(() => viewModel?.DoneEventHandler());
            cancelButton.onClick.AddListener(() => viewModel?.CancelEventHandler());
            resetPositionButton.OnClick.AddListener(() => viewModel?.FireResetPosition());
            distanceSlider.onValueChanged.AddListener((distance) => viewModel?.SetAdjustmentDistance(distance));

            distanceSlider.onPointerDownWasOccurred += (_) => isUiActiveAndBlocksNavigation = true;
            // Releasing the slider commits its offset: StopPositionAdjustment folds the distance
            // into the pin position and resets the distance to 0.
            distanceSlider.onPointerUpWasOccurred += (_) =>
            {
                isUiActiveAndBlocksNavigation = false;
                viewModel?.StopPositionAdjustment();
            };

            InitializeGestureSystem();
            InitializeHotkeys();
        }

        void Update()
        {
            if (viewModel == null) return;

            // The range is recomputed only while the distance is zero, meaning no slider offset is
            // pending, so it stays fixed during a slide and re-centres on the pin after each
            // release.
            if (Mathf.Approximately(0f, viewModel.BubbleToCameraDistance.Value))
                UpdateSliderRestrictions();

            // Repainting every frame keeps the collider multiplier in step with camera movement
            // even when the pin itself does not move.
            Vector3 bubblePosition = bubbleView.Position;
            RepaintBubble(bubblePosition);
        }

        public void Bind(Adjust3dPositionScreenViewModel viewModel)
        {
            // Assigned before ChangeVisibility, because showing the bubble reads StampBubbleData
            // and the window title from the model.
            this.viewModel = viewModel;

            viewModel.CombinedBubblePosition.OnChanged += RepaintBubble;
            viewModel.BubbleToCameraDistance.OnChanged += RepaintSlider;

            ChangeVisibility(true);
        }

        public void Unbind()
        {
            if (viewModel == null) return;

            viewModel.CombinedBubblePosition.OnChanged -= RepaintBubble;
            viewModel.BubbleToCameraDistance.OnChanged -= RepaintSlider;

            // Hide first, while the model is still set; clearing it afterwards also makes the
            // input consumer inactive.
            ChangeVisibility(false);
            viewModel = null;
        }

        void ChangeVisibility(bool isVisible)
        {
            SuperTopToolbar.Instance.forceHideOnNewIssue = isVisible;
            gestureSystem.SetActive(isVisible);
            isUiActiveAndBlocksNavigation = false;
            ChangeBubbleVisibility(isVisible);
            canvas.enabled = isVisible;
            if (isVisible)
            {
                // With no model the title falls back to the "Specify" text.
                windowTitleLabel.text = viewModel?.IsInitialPositionSetup ?? true
                    ? "CyteMex.IssueTracker.Adjust3dPositionFor2dIssue.WindowTitle.Specify".LocalizeString()
                    : "CyteMex.IssueTracker.Adjust3dPositionFor2dIssue.WindowTitle.Modify".LocalizeString();
                Repaint();
            }
        }

        void Repaint()
        {
            RepaintLayout();
            RepaintBubble(viewModel?.CombinedBubblePosition.Value ?? Vector3.zero);
            RepaintSlider(viewModel?.BubbleToCameraDistance.Value ?? 0);
        }

        void RepaintLayout()
        {
            var toolbarHeight = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
            // Raises the layout's bottom edge to the current bottom toolbar height so the screen
            // content sits above the toolbar.
            screenLayoutGroup.offsetMin = new Vector2(screenLayoutGroup.offsetMin.x, toolbarHeight);
        }

        void ChangeBubbleVisibility(bool isVisible)
        {
            if (isVisible)
            {
                bubbleView.RefreshBubble(viewModel.StampBubbleData);
                bubbleView.SetVisible(isVisible);
                bubbleView.SetAnimationState(isVisible);
            }
            else
            {
                bubbleView.DestroyBubble();
            }
        }

        void RepaintSlider(float distance)
        {
            distanceSlider.SetValueWithoutNotify(distance);
        }

        void RepaintBubblePosition(Vector2 pointerInUiSpace)
        {
            RepaintBubble(PointerToBubblePosition(pointerInUiSpace));
        }

        void RepaintBubble(Vector3 bubblePosition)
        {
            bubbleView.SetPosition(bubblePosition);
            // The hit-area scale is the distance to the camera divided by 10, never below 1. For
            // example, a bubble 30 units away gets 3, and one 5 units away gets 1.
            var multiplier = Mathf.Max(UnityHelpersShared.GetDirectionFromCameraToPosition(bubblePosition).magnitude / SLIDER_ISSUE_TO_CAMERA_HALF_RANGE, 1);
            bubbleView.SetColliderMultiplier(multiplier);

            DisableScreenshot.Call();
        }

        void SetIssueBubblePosition(Vector3 bubblePosition)
        {
            viewModel?.SetPinPosition(bubblePosition);
        }

        void UpdateSliderRestrictions()
        {
            // Without a camera the distance defaults to the half range. Example: a bubble 4 units
            // away gives a slider range of -4 to 16, while 25 units away (or no camera) gives -10
            // to 10. The lower bound never lets the slider pull the bubble behind the camera.
            var initialIssueDistance = (UnityHelpersShared.CameraTransform != null)
                ? UnityHelpersShared.GetDirectionFromCameraToPosition(viewModel.CombinedBubblePosition.Value).magnitude
                : SLIDER_ISSUE_TO_CAMERA_HALF_RANGE;
            distanceSlider.minValue = -Mathf.Min(initialIssueDistance, SLIDER_ISSUE_TO_CAMERA_HALF_RANGE);
            distanceSlider.maxValue = 2 * SLIDER_ISSUE_TO_CAMERA_HALF_RANGE + distanceSlider.minValue;
        }

        /// <summary>
        /// Uses raw mouse input in screen space, unlike the gesture callbacks, which receive
        /// UI-space points.
        /// </summary>
        bool IsPreparingToDrag => Input.GetMouseButton(0) && IsPointerOverBubbleView(Input.mousePosition);
        bool IsPointerOverBubbleView(Vector2 pointerInCameraSpace)
        {
            var ray = UnityHelpersShared.Camera3d.ScreenPointToRay(pointerInCameraSpace);
            return bubbleView.Raycast(ray, out _, UnityHelpersShared.Camera3d.farClipPlane);
        }

        static Vector3 PointerToBubblePosition(Vector2 pointerInUiSpace)
        {
            var pointerInCameraSpace = UnityHelpersShared.AdoptUIToCamera(pointerInUiSpace);
            return MarkersHelperShared.GetIssuePositionByRay(UnityHelpersShared.Camera3d.ScreenPointToRay(pointerInCameraSpace), SLIDER_ISSUE_TO_CAMERA_HALF_RANGE, -1f);
        }

        void InitializeGestureSystem()
        {
            // The view registers itself as a gesture handler alongside a hover handler and the
            // blockers.
            var gestureHandlers = new System.Collections.Generic.List<IGestureHandler2>
            {
                new HoverNoneHandler(),
                this,
                gestureBlockers,
                IGUIMessageGestureBlocker.Instance,
            };
            gestureSystem.Refresh(gestureHandlers);
        }

        #region IGestureHandler
        bool IGestureHandlerBase.BlockMouseDown(Vector2 mouse) => false;

        bool IGestureHandlerBase.Click(Vector2 mouse) => false;

        /// <summary>
        /// A double-click moves the pin straight to the pointed position and commits it to the
        /// model, so no FinishDrag is needed.
        /// </summary>
        bool IGestureHandlerBase.DoubleClick(Vector2 mouse)
        {
            var pinPosition = PointerToBubblePosition(mouse);
            SetIssueBubblePosition(pinPosition);
            return true;
        }

        bool IGestureHandlerBase.Hover(Vector2 mouse) => false;

        /// <summary>
        /// The UI-space point is converted to camera space for the raycast. If the bubble is not
        /// hit, false is returned and the drag is not taken. If it is hit, one Drag step runs at
        /// once so the bubble follows from the first movement.
        /// </summary>
        bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var mouseInCameraSpace = UnityHelpersShared.AdoptUIToCamera(mouseFrom);
            if (!IsPointerOverBubbleView(mouseInCameraSpace)) return false;

            ((IGestureHandlerBase)this).Drag(mouseFrom, delta);
            return true;
        }

        void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // On touch the pointer is shifted by the finger offset before the bubble is placed.
            if (InputHelper.IsCurrentFingerTouch) mouseFrom += InputHelper.fingerOffsetV2;
            // The bubble animation is paused for the drag and restored in FinishDrag.
            bubbleView.SetAnimationState(false);
            // Only the bubble view moves here; the model is not updated until FinishDrag.
            RepaintBubblePosition(mouseFrom + delta);
            isUiActiveAndBlocksNavigation = true;
        }

        bool IGestureHandlerBase.Wheel(Vector2 center, float value) => false;

        bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value) => false;

        bool IGestureHandler2.RightClick(Vector2 mouse) => false;

        bool IGestureHandler2.PressPrimary(Vector2 mouse) => false;

        void IGestureHandler2.PressUpPrimary() { }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }

        void IGestureHandler2.FinishPan() { }

        void IGestureHandler2.FinishDrag(bool canceled)
        {
            // A completed drag commits the bubble's current position. A cancelled one snaps the
            // bubble back to the model's combined position.
            if (!canceled) SetIssueBubblePosition(bubbleView.Position);
            else if (viewModel != null) RepaintBubble(viewModel.CombinedBubblePosition.Value);

            bubbleView.SetAnimationState(true);

            isUiActiveAndBlocksNavigation = false;
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }

        void IGestureHandler2.FinishDragSecondary(bool canceled) { }
        #endregion IGestureHandler

        #region IInput2Consumer
        /// <summary>
        /// The escape and hide/unhide triggers, built in InitializeHotkeys from Start and used by
        /// both Consume and Fill.
        /// </summary>
        System.Collections.Generic.IEnumerable<TriggerData> hotkeys;

        void InitializeHotkeys()
        {
            hotkeys = new System.Collections.Generic.List<TriggerData>
            {
                Input2.GetTrigger_ESC_UnselectAll(null),
                Input2.GetTrigger_HideUnhideSelected(),
            };
        }

        /// <summary>
        /// Input is consumed only while a view model is bound.
        /// </summary>
        bool IToggleConsumer.IsActive => viewModel != null;

        void IConsumer.Consume(IReusableData inputData)
            => Strategy.Consume(inputData, hotkeys);

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            UIHelperShared.Fill(log, hotkeys, true);
        }
        #endregion IInput2Consumer
    }
}
