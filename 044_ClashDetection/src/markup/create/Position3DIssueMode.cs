/*
 * Lets the user place a 3D issue marker, called the bubble, in the scene and records the outcome
 * in result. The constructor takes the given position, or a point along the camera's forward ray.
 * If that point is out of view, it moves the point back onto the forward ray, then subscribes to
 * the panel's controls. The bubble is moved by dragging it, double clicking, the mouse wheel, the
 * distance slider, the camera-position toggle and history. All of these go through
 * SetBubblePosition, which decides whether result changes. Tick recentres the slider on the
 * current camera-to-bubble distance and scales the bubble collider. The Override* methods pass
 * result to whichever mode transition event applies.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace markup.create
{
    public class Position3DIssueMode : IMarkupMode, IGestureHandler2
    {
        public event Action<ResultData> OnTransitionToDefaultMode;

        public event Action<ResultData> OnTransitionToArrowMode;

        public event Action<ResultData> OnTransitionToFinishAll;

        public event Action<ResultData, issue.TextureInfo> OnTransitionToChangingImage;

        public event Action<ResultData> OnTransitionToTakeSceneScreenshot;

        public event Action<ResultData> OnTransitionToTextMode;

        public event Action<ResultData> OnTransitionToLineMode;

        public event Action<ResultData> OnTransitionToCalloutMode;

        public event Action<ResultData> OnTransitionToRectMode;

        public event Action<ResultData> OnTransitionToEllipseMode;

        public event Action<ResultData> OnTransitionToPenMode;

        public event Action<ResultData> OnTransitionToPolygonMode;

        public event Action<ResultData> OnTransitionToPolylineMode;

        public event Action<ResultData> OnTransitionToCropMode;

        public event Action<ResultData> OnDone;

        /// <summary>
        /// Input from the caller: an optional starting position, whether it already counts as
        /// changed, and the screenshot-visibility flag.
        /// </summary>
        public struct OpenData
        {
            public bool IsChangedPos;
            public Vector3? pos;
            public bool IsShowPinOnSheenshot;
        }

        /// <summary>
        /// Accumulated outcome handed to OnDone and to every transition event. IsChangedPos becomes
        /// true once any move is made with change set.
        /// </summary>
        public struct ResultData
        {
            public Vector3 posTo;
            public bool IsChangedPos;
            public bool IsShowPinOnSheenshot;
        }

        /// <summary>
        /// Distance used when a ray does not hit the scene. It is also the minimum start distance
        /// for the initial bubble placement.
        /// </summary>
        public const float startingDistanceFeet = 10f;

        /// <summary>
        /// The slider covers the current distance ±10, floored at 0. At a distance of 4 the range
        /// is [0, 14]; at 25 it is [15, 35].
        /// </summary>
        private const float sliderHalfRange = 10;
        /// <summary>
        /// Upper bound for the initial placement along the forward ray, here 7 × 10 = 70.
        /// </summary>
        private const float maxIssueStartingPosition = startingDistanceFeet * 7;
        private GUIPosition3DIssue ui;
        private Camera mainCamera;
        private Transform cameraTransform;

        private EventedProperty<bool> IsVisible = new EventedProperty<bool>();

        private bool draggingSlider;
        private bool draggingBubble;
        /// <summary>
        /// Value returned by the Override* methods; nothing in this class changes it.
        /// </summary>
        private bool overrideModesClick = true;

        private ResultData result;

        /// <summary>
        /// Set by Wheel and cleared by Tick once more than a second has passed since the last wheel
        /// step.
        /// </summary>
        private bool wasWheelDrag;
        private DateTime lastWheelDragTime;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.TRUE_PROP;

        public bool IsAttachmentOrPhotoTakeAvaliable => true;
        public bool IsPosition3DIssueMode => true;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => false;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsHalftone => false;

        public Position3DIssueMode(IContext context, BubbleHolder bubble, GUIPosition3DIssue ui,
            OpenData opendata)
        {
            this.ui = ui;
            this.bubble = bubble;
            this.mainCamera = UnityHelpersShared.Camera3d;
            this.cameraTransform = this.mainCamera.transform;

            context.RefreshCurrentLayer(null);
            context.toolbar.SelectToggleBtn(context.toolbar.setPositionMode);

            ui.slider.IsInteractableSetter.Value = true;

            var pos = new Vector3();
            var isChangedPos = opendata.IsChangedPos;
            if (opendata.pos.HasValue)
            {
                pos = opendata.pos.Value;
            }
            else
            {
                // With no stored position, the bubble starts on the camera's forward ray and
                // counts as changed.
                pos = GetBubblePositionAtScreenCenter();
                isChangedPos = true;
            }

            //move bubble to ray if not on screen
            var viewPortPos = mainCamera.WorldToViewportPoint(pos);
            var dir = this.cameraTransform.position - pos;
            // Visible means in front of the camera and strictly inside the viewport's (0,1)
            // square. A bubble almost at the camera counts as visible. For example, a point behind
            // the camera has viewport z below 0, so it is moved back to the forward ray.
            bool isBubbleVisible = dir.magnitude < 0.001f || (viewPortPos.z > 0
                                                                      && viewPortPos.x > 0 && viewPortPos.x < 1
                                                                      && viewPortPos.y > 0 && viewPortPos.y < 1);
            if (!isBubbleVisible)
            {
                pos = GetBubblePositionAtScreenCenter();
                isChangedPos = true;
            }

            result = new ResultData()
            {
                IsChangedPos = isChangedPos,
                IsShowPinOnSheenshot = opendata.IsShowPinOnSheenshot,
                posTo = pos,
            };
            // change is false because result was just filled in above. This call only moves the
            // bubble and syncs the camera toggle.
            this.SetBubblePosition(result.posTo, false);

            // IsVisible is raised to true only after the handler is attached and the UI is
            // subscribed. This is what turns on the containers, collision mode and the bubble's
            // animation.
            TypeHelperShared.SetHandlerAndCall(this.IsVisible, HandleVisibleChanged);
            CursorManager.SetCursor(CursorManager.CURSOR.DEFAULT);
            this.Subscribe();
            IsVisible.Value = true;
            RefreshVisibleOnScreenShotToggle();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // nothing to do
        }

        /// <summary>
        /// A null position re-places the bubble at screen centre as a change. Otherwise the bubble
        /// moves to the stored point, and result is updated only when the stored changed flag is
        /// true.
        /// </summary>
        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
            if (pos == null)
            {
                PositionBubbleAtScreenCenter();
                return;
            }

            var r = pos.Value;
            this.SetBubblePosition(r.data, r.changed);
        }

        void RefreshVisibleOnScreenShotToggle()
        {
            // The toggle shows state 1 when the pin is shown on screenshots and 0 otherwise.
            this.ui.visibleOnScreenshot.CurrentState =
                result.IsShowPinOnSheenshot
                    ? 1
                    : 0;
        }

        public void Activate()
        {
        }

        /// <summary>
        /// Unsubscribing first means that hiding the UI through IsVisible cannot trigger these
        /// handlers.
        /// </summary>
        public void Close()
        {
            Unsubscribe();
            this.IsVisible.Value = false;
        }

        void Subscribe()
        {
            this.ui.setMarkerAtCameraPos.clickCallback += this.HandleSetMarkerAtCameraPos;
            this.ui.visibleOnScreenshot.clickCallback += this.HandleVisibleOnScreenshotClick;
            this.ui.screenBlockClicksArea.clickCallback += this.EmptyHandler;
            this.ui.slider.valueChangeCallback += this.HandleSliderValueChange;
            this.ui.slider.dragStartCallback += this.HandleDragSliderStart;
            this.ui.slider.dragEndCallback += this.HandleDragSliderFinish;
            this.ui.closeButton.clickCallback += this.HandleCloseBtn;
        }

        /// <summary>
        /// Must remove exactly the handlers that Subscribe adds, or the handlers stay attached to
        /// ui after Close.
        /// </summary>
        void Unsubscribe()
        {
            this.ui.setMarkerAtCameraPos.clickCallback -= this.HandleSetMarkerAtCameraPos;
            this.ui.visibleOnScreenshot.clickCallback -= this.HandleVisibleOnScreenshotClick;
            this.ui.screenBlockClicksArea.clickCallback -= this.EmptyHandler;
            this.ui.slider.valueChangeCallback -= this.HandleSliderValueChange;
            this.ui.slider.dragStartCallback -= this.HandleDragSliderStart;
            this.ui.slider.dragEndCallback -= this.HandleDragSliderFinish;
            this.ui.closeButton.clickCallback -= this.HandleCloseBtn;
        }

        void HandleVisibleOnScreenshotClick()
        {
            result.IsShowPinOnSheenshot = !result.IsShowPinOnSheenshot;
            RefreshVisibleOnScreenShotToggle();
        }

        void HandleVisibleChanged(bool value)
        {
            // Every visibility-dependent piece follows the same flag, including the scene's
            // collision mode and the bubble's animation.
            this.ui.container.enabled = value;
            this.ui.inspectorContainer.enabled = value;
            ui.screenBlockClicksArea.enabled = value;
            Singleton<SceneSheet>.Instance.ToggleCollisionMode(value);
            this.bubble.SetVisible(value);
            this.bubble.SetAnimationState(value);
        }

        private void EmptyHandler()
        {
        }

        private void HandleSliderValueChange(iGUI.iGUIElement caller)
        {
            this.HandleSlider();
        }

        private void HandleDragSliderStart(iGUI.iGUIElement caller)
        {
            this.draggingSlider = true;
        }

        private void HandleDragSliderFinish(iGUI.iGUIElement caller)
        {
            this.draggingSlider = false;
        }

        private void HandleCloseBtn()
        {
            // Passes a copy of the current result; later changes to this mode do not affect it.
            this.OnDone?.Invoke(result);
        }

        private Vector3 GetBubblePositionAtScreenCenter()
        {
            // Casts from the camera along its forward ray, keeping the result between 10 and 70
            // according to the two arguments. .Value assumes a ray is available.
            var ray = UnityHelpersShared.GetCameraForwardRay().Value;
            Vector3 pos = MarkersHelperShared.GetIssuePositionByRay(ray, startingDistanceFeet, maxIssueStartingPosition);
            return pos;
        }

        private void PositionBubbleAtScreenCenter()
        {
            Vector3 pos = this.GetBubblePositionAtScreenCenter();
            this.SetBubblePosition(pos, true);
        }

        #region Gestures

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        /// <summary>
        /// Moves the bubble along the camera-to-bubble direction by value × 10. The camera's
        /// forward direction is used when the bubble is within 0.1 of the camera. If the step
        /// carries the bubble behind the camera, the dot product turns negative and the bubble is
        /// pinned at the camera. For example, a bubble 3 units ahead with value -0.5 moves 5 units
        /// back, ending 2 behind, so it lands on the camera.
        /// </summary>
        public virtual bool Wheel(Vector2 center, float value)
        {
            if (!this.IsVisible.Value)
                return false;
            if (this.bubble == null)
                return false;

            float scaleFactor = 10f;
            Vector3 directorVector = this.cameraTransform.forward;

            if ((this.cameraTransform.position - this.bubble.Position).magnitude > 0.1f)
            {
                directorVector = this.bubble.Position - this.cameraTransform.position;
            }

            SetBubblePosition(this.bubble.Position + (value * scaleFactor * directorVector.normalized), true);
            if (Vector3.Dot(this.bubble.Position - this.cameraTransform.position, directorVector) < 0)
            {
                this.SetBubblePosition(this.cameraTransform.position, true);
            }

            this.wasWheelDrag = true;
            this.lastWheelDragTime = DateTime.Now;
            DisableScreenshot.Call();
            return true;
        }

        public bool Hover(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Places the bubble where the double click's ray hits the scene, or 10 along that ray if
        /// nothing is hit.
        /// </summary>
        public bool DoubleClick(Vector2 mouse)
        {
            this.PositionIssueBubbleByScreenPos(mouse, startingDistanceFeet);
            return true;
        }

        #endregion
        private BubbleHolder bubble;
        /// <summary>
        /// A drag is taken only if it starts on the bubble's own collider. The current position and
        /// changed flag are saved so that a cancel can restore them.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var ray = UnityHelpersShared.Camera3d.ScreenPointToRay(this.Adopt(mouseFrom));
            RaycastHit hit;
            if (this.bubble != null && this.bubble.Raycast(ray, out hit, UnityHelpersShared.Camera3d.farClipPlane))
            {
                this.dragStartPos = result.posTo;
                this.dragStartWasChanged = result.IsChangedPos;
                this.Drag(mouseFrom, delta);
                return true;
            }

            return false;
        }
        private Vector3 dragStartPos;
        private bool dragStartWasChanged;

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (InputHelper.IsCurrentFingerTouch)
            {
                mouseFrom += InputHelper.fingerOffsetV2;
            }

            if (this.bubble != null)
            {
                // Animation is paused while dragging. draggingBubble also stops Tick from
                // rescaling the collider under the pointer.
                this.bubble.SetAnimationState(false);
            }

            draggingBubble = true;
            this.PositionIssueBubbleByScreenPos(mouseFrom + delta, startingDistanceFeet);
        }

        public void FinishDrag(bool canceled)
        {
            // SetBubblePosition alone would leave IsChangedPos true when the saved flag was false,
            // so result is also reset field by field.
            if (canceled) {
                this.SetBubblePosition(this.dragStartPos, this.dragStartWasChanged);
                result.posTo = this.dragStartPos;
                result.IsChangedPos = this.dragStartWasChanged;
            }
            draggingBubble = false;
            if (this.bubble != null)
            {
                this.bubble.SetAnimationState(true);
            }
        }

        #region Gestures2
        bool IGestureHandler2.RightClick(Vector2 mouse) => false;
        bool IGestureHandler2.PressPrimary(Vector2 mouse) => false;
        void IGestureHandler2.PressUpPrimary() {}
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) {}
        void IGestureHandler2.FinishPan() {}
        #endregion
        #region Gestures3
        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) {}
        void IGestureHandler2.FinishDragSecondary(bool canceled){}
        #endregion
        private void PositionIssueBubbleByScreenPos(Vector2 screenPos, float distIfNoCollision)
        {
            var ray = UnityHelpersShared.Camera3d.ScreenPointToRay(this.Adopt(screenPos));
            var pos = MarkersHelperShared.GetIssuePositionByRay(ray, distIfNoCollision);
            this.SetBubblePosition(pos, true);
        }

        /// <summary>
        /// Reads bubble without a null check; Tick calls it only after checking that bubble is not
        /// null.
        /// </summary>
        private float CurrentBubbleDistance()
        {
            return (this.bubble.Position - this.cameraTransform.position).magnitude;
        }

        /// <summary>
        /// The slider value is a distance from the camera, so the bubble is set at exactly that
        /// distance along the current camera-to-bubble direction.
        /// </summary>
        private void HandleSlider()
        {
            if (!this.IsVisible.Value)
                return;
            if (this.bubble == null)
                return;

            Vector3 directorVector = this.cameraTransform.forward;

            if ((this.cameraTransform.position - this.bubble.Position).magnitude > 0.1f)
            {
                directorVector = this.bubble.Position - this.cameraTransform.position;
            }

            SetBubblePosition(
                this.cameraTransform.position + (this.ui.slider.value * directorVector.normalized),
                change: true);
            DisableScreenshot.Call();
        }

        private void HandleSetMarkerAtCameraPos()
        {
            // When the toggle is on, the bubble moves out to screen centre. When it is off, the
            // bubble moves to the camera's own position. Either way SetBubblePosition then resets
            // the toggle from IsCloseToCamera.
            if (this.ui.setMarkerAtCameraPos.IsOn)
            {
                this.PositionBubbleAtScreenCenter();
            }
            else
            {
                this.SetBubblePosition(this.cameraTransform.position, true);
            }
        }

        public void SetPinChangedType()
        {
            result.IsChangedPos = true;
        }

        /// <summary>
        /// change decides whether the move is recorded in result. The camera toggle is synced on
        /// every call, recorded or not.
        /// </summary>
        private void SetBubblePosition(Vector3 pos, bool change)
        {
            this.bubble.SetPosition(pos);

            if (change)
            {
                result.posTo = pos;
                result.IsChangedPos = true;
            }

            this.ui.setMarkerAtCameraPos.SetState(this.bubble.IsCloseToCamera());
            DisableScreenshot.Call();
        }

        public void Tick()
        {
            if (!this.IsVisible.Value)
                return;

            if (this.bubble != null && this.cameraTransform != null)
            {
                if (!this.draggingBubble)
                {
                    var distToBubbleFromCam = this.CurrentBubbleDistance();
                    // Beyond the slider half range, the collider grows in proportion to distance:
                    // at 30 the multiplier is 3, and at 10 or less it is 1.
                    if (distToBubbleFromCam > sliderHalfRange)
                    {
                        this.bubble.SetColliderMultiplier(distToBubbleFromCam / sliderHalfRange);
                    }
                    else
                    {
                        this.bubble.SetColliderMultiplier(1);
                    }
                }

                // The range is not recentred while the user is dragging the slider, so its bounds
                // do not move under the drag.
                if (!this.draggingSlider)
                {
                    float dist = this.CurrentBubbleDistance();

                    this.ui.slider.min = Mathf.Max(0, dist - sliderHalfRange);
                    this.ui.slider.max = dist + sliderHalfRange;
                    this.ui.slider.value = dist;

                    this.ui.sliderStrokeUpdater.UpdateUI(this.ui.slider);
                }
            }

            if (wasWheelDrag)
            {
                if ((DateTime.Now - lastWheelDragTime).TotalSeconds > 1)
                {
                    this.wasWheelDrag = false;
                }
            }

            DisableScreenshot.Call();
        }

        public void HandlePhotoMode(bool isPhoto)
        {
            this.ui.slider.IsInteractableSetter.Value = !isPhoto;
        }

        /// <summary>
        /// Converts UI coordinates with UnityHelpersShared.AdoptUIToCamera before they are used for
        /// screen rays.
        /// </summary>
        private Vector3 Adopt(Vector3 uiPos)
        {
            return UnityHelpersShared.AdoptUIToCamera(uiPos);
        }

        /// <summary>
        /// Each of these raises its transition event with the current result and returns
        /// overrideModesClick.
        /// </summary>
        public bool OverrideDeafultModeClicked()
        {
            this.OnTransitionToDefaultMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideArrowModeClicked()
        {
            this.OnTransitionToArrowMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
        {
            this.OnTransitionToFinishAll?.Invoke(result);
            return overrideModesClick;
        }

        /// <summary>
        /// Claims the pin-mode click without raising an event.
        /// </summary>
        public bool OverridePinModeClicked()
        {
            return true;
        }

        /// <summary>
        /// Leaves cancel-all to the caller.
        /// </summary>
        public bool OverrideCancelAllClicked()
        {
            return false;
        }

        public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info)
        {
            this.OnTransitionToChangingImage?.Invoke(result, info);
            return overrideModesClick;
        }

        public bool OverrideTakeSceneScreenshotClicked()
        {
            this.OnTransitionToTakeSceneScreenshot?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideTextModeClicked()
        {
            this.OnTransitionToTextMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideLineModeClicked()
        {
            this.OnTransitionToLineMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideCalloutModeClicked()
        {
            this.OnTransitionToCalloutMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideRectModeClicked()
        {
            this.OnTransitionToRectMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePenModeClicked()
        {
            this.OnTransitionToPenMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideEllipseModeClicked()
        {
            OnTransitionToEllipseMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePolygonModeClicked()
        {
            OnTransitionToPolygonMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverridePolylineModeClicked()
        {
            OnTransitionToPolylineMode?.Invoke(result);
            return overrideModesClick;
        }

        public bool OverrideCropModeClicked()
        {
            this.OnTransitionToCropMode?.Invoke(result);
            return overrideModesClick;
        }

        public IEnumerable<IEditableMarkup> GetSelectedMarkups() => null;

        public List<IEditableMarkup> PasteMarkups() => null;

        public bool IgnoresProgressScreenStateChange() => false;
    }
}
