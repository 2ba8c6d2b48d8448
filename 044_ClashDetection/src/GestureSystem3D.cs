/*
 * Turns raw touches into camera gestures on touch platforms. A three-finger drag orbits, a
 * two-finger gesture pans and pinch-zooms at the same time, and a single touch that begins inside
 * one of two screen areas drives either the movement joystick or look-around rotation. Update only
 * does work while no editor, tool or drag owns the pointer and a 3D screen is shown. It evaluates
 * Rotate, Pan, Zoom, JoystickDrag and LookAround in that order, so each later step sees the
 * gesture flags already updated this frame. The previous frame's touch count, touches and touch
 * centre are stored at the end of Update and drive both gesture start detection and per-frame
 * deltas.
 */
using System;
using application.logic;
using aux;
using common;
using ui;
using InteractiveCamera;
using SelectBox;
using TestFit;
using UnityEngine;
using Input = UnityEngine.Input;


public class GestureSystem3D : MonoBehaviour
{
    [SerializeField] UnlimitedJoystick joystick;
    [SerializeField] TouchArea joystickTouchArea;
    [SerializeField] TouchArea cameraLookTouchArea;

    /// <summary>
    /// Maximum spacing for two fingers to count as close, measured after dividing the pixel
    /// distance by RetinaSupport.uiDPIScale; for example 600 pixels at a scale of 2 gives 300,
    /// which is under the limit.
    /// </summary>
    private const float distFingersCloseToEachOther = 400;
    /// <summary>
    /// Both touches must have begun less than this many seconds ago, or the close-fingers test
    /// fails.
    /// </summary>
    private const float detectZoomOrPanOnDifferentSidesDuringSeconds = 0.5f;

    //*************** ZOOM, PAN, ROTATE
    private Vector2 lastCenterPos = Vector2.zero;

    /// <summary>
    /// Touch count from the last processed frame; Pan, Zoom and Rotate can only start on a frame
    /// where the current count differs from this, that is when a finger was added or lifted.
    /// </summary>
    private int lastTouchCount;
    /// <summary>
    /// Touches at index 0 and 1 from the previous frame, null when fewer touches existed; Zoom
    /// compares their spacing with the current spacing.
    /// </summary>
    private Touch? lastTouch0;
    /// <summary>
    /// Time.time at which the touch at index 0 or 1 entered its Began phase, read by
    /// TwoFingersAndTheyAreCloseAndRecent.
    /// </summary>
    private float touch0BeginTime;
    private Touch? lastTouch1;
    private float touch1BeginTime;

    //*************** JOYSTICK
    private int joystickFingerId = -1;

    //*************** HEAD
    private int lookFingerId = -1;

    /// <summary>
    /// These flags persist across frames: each is set when its gesture starts and cleared when its
    /// touch count or tracked finger no longer matches.
    /// </summary>
    private bool draggingJoystick;
    private bool lookingAround;
    private bool panning;
    private bool rotating;
    private bool zooming;


    /// <summary>
    /// Applies the same absolute margins to both areas, so the area hit tests used for gesture
    /// start and for the same-side check shift together.
    /// </summary>
    public void SetCameraAreaMargins(RectOffsetStruct currentMargins)
    {
        joystickTouchArea.SetAbsoluteAreaMargins(currentMargins);
        cameraLookTouchArea.SetAbsoluteAreaMargins(currentMargins);
    }

    /// <summary>
    /// Returns false while the markup editor is visible or while any sheet, test-fit, ruler, select
    /// box, 3D point, section or stamp interaction owns the pointer; otherwise returns true for the
    /// listed 3D screens and false for every other screen.
    /// </summary>
    private bool IsActive()
    {
        if (LSingleton<MarkupEditor>.IsInstantiated())
        {
            if (LSingleton<MarkupEditor>.Instance.Visible)
            {
                return false;
            }
        }

        bool isAnySheetDragging = Split.CurrentSheetGlobalContext.Instance.IsDraggingSheet.Value;
        bool isAnyTestFitDragging = TestFitScreen.Instance.IsDragging;
        bool isRulerDragging = RulerWindow.IsDragging();
        bool isSelectBoxDragging = SelectBoxManager.Exists && SelectBoxManager.Instance.IsDraggingOrCanBeStarted;
        bool isPosition3dPointDragging = Singleton<Position3dPointMode>.IsInstantiated() && Singleton<Position3dPointMode>.Instance.IsDragging();
        bool isSceneSheetDragging = Singleton<SceneSheet>.Instance.IsDragging();
        bool isSectionPlaneDragging = Singleton<SectionPlaneModel>.Instance.IsDragging();
        bool isSectionBoxDragging = Singleton<SectionBoxModel>.Instance.IsDragging();
        bool isStampsMode3DBlocksNavigation = LSingleton<StampsMode3DPresenter>.Instance.BlocksNavigation();
        if (isAnySheetDragging ||
            isAnyTestFitDragging ||
            isRulerDragging ||
            isSelectBoxDragging ||
            isPosition3dPointDragging ||
            isSceneSheetDragging ||
            isSectionPlaneDragging ||
            isSectionBoxDragging ||
            isStampsMode3DBlocksNavigation)
        {
            return false;
        }

        ScreensEnum screensEnum = Singleton<FeaturesController>.Instance.CurrentState;
        switch (screensEnum)
        {
            case ScreensEnum.SCENE_SCREEN:
            case ScreensEnum.RULER_SCREEN:
            case ScreensEnum.TEST_FIT_SCREEN:
            case ScreensEnum.SECTION_CUT:
            case ScreensEnum.STAMPS_3D_SCREEN:
            case ScreensEnum.POSITION_3D_POINT:
            case ScreensEnum.TRACK_RECORDER_SCREEN:
                return true;
        }
        return false;
    }

    void Update()
    {
        // Non-touch platforms, inactive states and unfocused frames return before any gesture
        // state is read or stored.
        if (UnityHelpersShared.TouchablePlatform == false)
            return;

        if (IsActive() == false || Application.isFocused == false)
            return;
        
        // True when no finger was added or lifted since the last processed frame; gestures treat a
        // change in count as the moment they may begin.
        bool hasSameTouchCount = lastTouchCount == Input.touchCount;

        // Compared with lastCenterPos to get the per-frame pan and orbit delta.
        Vector2 center = UnityHelpersShared.GetTouchesCenter();

        // Begin times must be recorded before Pan and Zoom run the close-and-recent test in this
        // same frame.
        RecordTouch0Begin();
        RecordTouch1Begin();

        // Rotate runs first, so a gesture already marked rotating stops Pan and Zoom in the same
        // frame.
        Rotate(hasSameTouchCount, center, lastCenterPos);

        Pan(hasSameTouchCount, rotating, center, lastCenterPos);

        Zoom(hasSameTouchCount, rotating, lastTouch0, lastTouch1);

        // The joystick and look steps receive the freshly updated flags, so any active pan, zoom
        // or orbit ends a joystick drag or look in the same frame.
        JoystickDrag(hasSameTouchCount, zooming, panning, rotating);

        LookAround(hasSameTouchCount, zooming, panning, rotating);

        // Store for comparison in the next frame
        if (Input.touchCount > 0)
            lastTouch0 = Input.GetTouch(0);
        else
            lastTouch0 = null;
        if (Input.touchCount > 1)
            lastTouch1 = Input.GetTouch(1);
        else
            lastTouch1 = null;

        // Saved after all steps, so that next frame's hasSameTouchCount and centre delta compare
        // against this frame.
        lastTouchCount = Input.touchCount;
        lastCenterPos = center;
    }

    /// <summary>
    /// Updates the begin time only on the Began frame, so a held finger keeps its original start
    /// time.
    /// </summary>
    private void RecordTouch0Begin()
    {
        if (Input.touchCount > 0)
        {
            Touch touch0 = Input.GetTouch(0);
            if (touch0.phase == TouchPhase.Began)
                touch0BeginTime = Time.time;
        }
    }

    private void RecordTouch1Begin()
    {
        if (Input.touchCount > 1)
        {
            Touch touch1 = Input.GetTouch(1);
            if (touch1.phase == TouchPhase.Began)
                touch1BeginTime = Time.time;
        }
    }

    /// <summary>
    /// Starts a joystick drag from a touch in the joystick area, then follows that finger by id and
    /// forwards its moves to the joystick until the finger ends, is canceled or disappears.
    /// </summary>
    private void JoystickDrag(bool sameTouchCount, bool zooming, bool panning, bool rotating)
    {
        // Any pan, zoom or orbit, or three or more fingers down, ends the joystick drag.
        if (zooming || panning || rotating || (Input.touchCount >= 3))
        {
            FinishJoystickDrag();
            return;
        }

        TouchArea touchArea = joystickTouchArea;

        if (!draggingJoystick)
        {
            Touch? t = FindTouchStartedOnArea(touchArea);
            // Covers a lone finger whose Began phase was not seen here, such as the one left
            // behind when a second finger lifts and the count drops to one.
            if (!t.HasValue && Input.touchCount == 1 && !sameTouchCount)
            {
            if (touchArea.Contains((Vector2) Input.GetTouch(0).position))
                t = Input.GetTouch(0);
            }

            if (t.HasValue)
            {
                // A drag is not started while a UI element is focused or hovered, so touches on UI
                // controls do not steer the camera.
                if (UIHelper.IsAnyElementFocusedOrHovered == false)
                {
                    draggingJoystick = true;
                    joystickFingerId = t.Value.fingerId;
                    joystick.OnBeganTouch(t.Value);
                }
            }
        }
        else
        {
            Touch? t = FindTouch(joystickFingerId);
            // Stationary touches are ignored: only Moved forwards input, and only Ended, Canceled
            // or a vanished finger id ends the drag.
            if (t.HasValue && t.Value.phase == TouchPhase.Moved)
            {
                joystick.OnMovedTouch(t.Value);
            }
            else if (!t.HasValue || t.Value.phase == TouchPhase.Ended || t.Value.phase == TouchPhase.Canceled)
            {
                FinishJoystickDrag();
            }
        }
    }

    /// <summary>
    /// The flag guard means joystick.OnEndedTouch is called once per drag, even though the gesture
    /// check calls this every frame.
    /// </summary>
    private void FinishJoystickDrag()
    {
        if (draggingJoystick)
        {
            joystick.OnEndedTouch();
            draggingJoystick = false;
        }
    }

    /// <summary>
    /// Uses the same start and tracking logic as JoystickDrag, but for the look area, and forwards
    /// moves to RotationController. Unlike the joystick it is cancelled only above three touches,
    /// and ending it only clears the flag.
    /// </summary>
    private void LookAround(bool sameTouchCount, bool zooming, bool panning, bool rotating)
    {
        if (zooming || panning || rotating || Input.touchCount > 3)
        {
            lookingAround = false;
            return;
        }

        TouchArea touchArea = cameraLookTouchArea;

        if (!lookingAround)
        {
            Touch? t = FindTouchStartedOnArea(touchArea);
            if (!t.HasValue && Input.touchCount == 1 && !sameTouchCount)
            {
                if (touchArea.Contains((Vector2) Input.GetTouch(0).position))
                    t = Input.GetTouch(0);
            }

            if (t.HasValue)
            {
                if (UIHelper.IsAnyElementFocusedOrHovered == false)
                {
                    lookingAround = true;
                    lookFingerId = t.Value.fingerId;
                }
            }
        }
        else
        {
            Touch? t = FindTouch(lookFingerId);
            if (t.HasValue && t.Value.phase == TouchPhase.Moved)
                RotationController.OnMovedTouch(t.Value);
            else if (!t.HasValue || t.Value.phase == TouchPhase.Ended || t.Value.phase == TouchPhase.Canceled)
                lookingAround = false;
        }
    }

    /// <summary>
    /// Two-finger pan: starts on the frame the count becomes two, when both fingers are on the same
    /// side of the joystick area or are close and recently placed. It then applies the per-frame
    /// change of the touch centre as the pan delta.
    /// </summary>
    private void Pan(bool sameTouchCount, bool rotating, Vector2 center, Vector2 lastCenterPos)
    {
        // An orbit in progress always ends a pan.
        if (panning && rotating)
        {
            panning = false;
            return;
        }

        const int actionTouchesCount = 2;

        if (!panning)
        {
            // These start conditions match Zoom's exactly, so a qualifying two-finger gesture pans
            // and zooms at the same time.
            if (Input.touchCount == actionTouchesCount && !sameTouchCount && (TwoFingersAreOnSameSides() || TwoFingersAndTheyAreCloseAndRecent()) && !UIHelper.IsAnyElementFocusedOrHovered)
            {
                panning = true;

                // A full recalculation runs at gesture start; later frames use the fast variant,
                // and only when NeedToRecalculatePanSpeed asks for it.
                RecalculatePanSensitivity(false);
            }
        }
        else
        {

            if (Input.touchCount == actionTouchesCount)
            {
                if (NeedToRecalculatePanSpeed())
                {
                    RecalculatePanSensitivity(true);
                }

                Vector2 delta = center - lastCenterPos;
                // Zero deltas are skipped, so a still pair of fingers sends no pan call.
                if (delta != Vector2.zero)
                {
                    AdvancedCamera.Instance.PanGesture(delta);
                }
            }
            else
            {
                // Stop panning because one of touches is no longer pressed
                panning = false;
            }
        }
    }

    /// <summary>
    /// Example: after the camera moves 100 world units (10000 squared), the 2500 threshold is
    /// passed, but recalculation happens only once more than 0.5 seconds have passed since the last
    /// one; a move beyond 300 units forces it at once.
    /// </summary>
    private bool NeedToRecalculatePanSpeed()
    {
        float panAmountSqr = (UnityHelpersShared.CameraTransform.position - lastPanRecalculatedPosition).sqrMagnitude;

        return panAmountSqr > forceRecalculatePanSensitivityEachFeetSqr || (panAmountSqr > recalculatePanSensitivityEachFeetSqr && Time.realtimeSinceStartup - lastPanRecalculatedTime > recalculatePanSensitivityEachSeconds);
    }

    /// <summary>
    /// Stores the camera position and real time that NeedToRecalculatePanSpeed measures from, then
    /// asks the camera for the full or fast pan-speed recalculation.
    /// </summary>
    void RecalculatePanSensitivity(bool fast)
    {
        lastPanRecalculatedPosition = UnityHelpersShared.CameraTransform.position;
        lastPanRecalculatedTime = Time.realtimeSinceStartup;

        if (!fast)
        {
            AdvancedCamera.Instance.RecalculatePanSpeed();
        }
        else
        {
            AdvancedCamera.Instance.RecalculatePanSpeedFast();
        }
    }

    private float lastPanRecalculatedTime;
    private Vector3 lastPanRecalculatedPosition;
    /// <summary>
    /// These are squared distances, compared directly with sqrMagnitude: 300 and 50 world units.
    /// </summary>
    private const float forceRecalculatePanSensitivityEachFeetSqr = 300 * 300;
    private const float recalculatePanSensitivityEachFeetSqr = 50 * 50;
    private const float recalculatePanSensitivityEachSeconds = 0.5f;
    
    /// <summary>
    /// Pinch zoom passes the ratio of the current finger spacing to last frame's spacing, minus
    /// one, with the fingers' midpoint as pivot. Spacing going from 200 to 220 pixels gives 220/200
    /// - 1 = 0.1; going from 200 to 180 gives -0.1.
    /// </summary>
    private void Zoom(bool sameTouchCount, bool rotating, Touch? lastTouch0, Touch? lastTouch1)
    {
        if (zooming && rotating)
        {
            zooming = false;
            return;
        }

        const int actionTouchesCount = 2;

        if (!zooming)
        {
            if (Input.touchCount == actionTouchesCount && !sameTouchCount && (TwoFingersAreOnSameSides() || TwoFingersAndTheyAreCloseAndRecent()) && !UIHelper.IsAnyElementFocusedOrHovered)
            {
                zooming = true;
            }
        }
        else
        {
            if (Input.touchCount == actionTouchesCount)
            {
                Vector2 newTouchPos0 = Input.GetTouch(0).position;
                Vector2 newTouchPos1 = Input.GetTouch(1).position;
                var distanceToNew = Vector2.Distance(newTouchPos0, newTouchPos1);

                // The stored touches hold values here because zooming continues only while two
                // touches remain, and Update stored both on the start frame and on every frame
                // after.
                Vector2 oldTouchPos0 = lastTouch0.Value.position;
                Vector2 oldTouchPos1 = lastTouch1.Value.position;
                var distanceToOld = Vector2.Distance(oldTouchPos0, oldTouchPos1);

                Vector2 pivot = (newTouchPos0 + newTouchPos1) * 0.5f;

                float num = distanceToNew / distanceToOld;
                AdvancedCamera.Instance.ZoomGesture(pivot, num - 1);
            }
            else
            {
                zooming = false;
            }
        }
    }

    /// <summary>
    /// Three-finger orbit: starts on the frame the count becomes three and tells the camera to
    /// begin rotation. It then feeds the per-frame centre delta to OrbitGesture, and stops the
    /// camera rotation once the count differs from three.
    /// </summary>
    private void Rotate(bool sameTouchCount, Vector2 center, Vector2 lastCenterPos)
    {
        const int actionTouchesCount = 3;
        if (!rotating)
        {
            if (Input.touchCount == actionTouchesCount && !sameTouchCount && !UIHelper.IsAnyElementFocusedOrHovered)
            {
                rotating = true;
                AdvancedCamera.Instance.StartRotationGesture();
            }
        }
        else
        {
            if (Input.touchCount == actionTouchesCount)
            {
                Vector2 delta = center - lastCenterPos;
                AdvancedCamera.Instance.OrbitGesture(delta);
            }
            else
            {
                AdvancedCamera.Instance.StopRotationGesture();
                rotating = false;
            }
        }
    }

    /// <summary>
    /// Looks up a touch by finger id, which stays the same while the finger is down even if its
    /// list index changes; returns null once that finger is gone.
    /// </summary>
    private Touch? FindTouch(int fingerId)
    {
        for (int j = 0; j < Input.touchCount; j++)
        {
            Touch t = Input.GetTouch(j);
            if (t.fingerId == fingerId)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first touch in its Began phase that lies inside the area, or null.
    /// </summary>
    private Touch? FindTouchStartedOnArea(TouchArea area)
    {
        for (int j = 0; j < Input.touchCount; j++)
        {
            Touch t = Input.GetTouch(j);
            if (t.phase == TouchPhase.Began && area.Contains((Vector2) t.position))
                return t;
        }

        return null;
    }

    /// <summary>
    /// Requires exactly two touches; the class constants set the distance and time limits.
    /// </summary>
    private bool TwoFingersAndTheyAreCloseAndRecent()
    {
        if (Input.touchCount == 2)
        {
            Vector2 pos0 = Input.GetTouch(0).position;
            Vector2 pos1 = Input.GetTouch(1).position;
            float dist = Vector2.Distance(pos0, pos1) / RetinaSupport.uiDPIScale;
            return dist < distFingersCloseToEachOther &&
                   Time.time - touch0BeginTime < detectZoomOrPanOnDifferentSidesDuringSeconds &&
                   Time.time - touch1BeginTime < detectZoomOrPanOnDifferentSidesDuringSeconds;
        }

        return false;
    }

    /// <summary>
    /// True when both touches are inside the joystick area or both are outside it; false for any
    /// touch count other than two.
    /// </summary>
    private bool TwoFingersAreOnSameSides()
    {
        if (Input.touchCount == 2)
        {
            bool aTouchOnLeftSide = joystickTouchArea.Contains((Vector2) Input.GetTouch(0).position);
            bool aTouchOnRightSide = joystickTouchArea.Contains((Vector2) Input.GetTouch(1).position);
            return aTouchOnLeftSide == aTouchOnRightSide;
        }

        return false;
    }
}
