/*
 * Turns raw Unity mouse, wheel and touch input into gesture calls on a list of IGestureHandler2
 * handlers, routed through a GestureInertiaFacade. Each frame, Update converts the pointer, or the
 * center of the touches, to UI space. It then runs fixed detectors in order: wheel, pending double
 * click, button down and up, right click, hover, primary and secondary drag, two-finger pan and
 * pinch zoom. FeedGesture offers a gesture start to the handlers from last to first and keeps the
 * one that accepts it, so later updates and the finish go to that handler alone. Shared flags such
 * as mouseIsDown, dragging and the double-click pair carry state between frames, and
 * ResetToDefaultState ends every open gesture.
 */
using System.Collections.Generic;
using UnityEngine;

public class GestureSystem2 : MonoBehaviour
{

    [SerializeField]
    private bool enableLogger;

    //active primary clicked time
    private float firstPrimaryClickTime;

    /// <summary>
    /// FeedGesture walks this list from the end, so a handler later in the list gets the first
    /// chance to claim a gesture.
    /// </summary>
    List<IGestureHandler2> handlers = new List<IGestureHandler2>();
    /// <summary>
    /// Every gesture call goes through this facade rather than straight to a handler, except
    /// RightClick, and it is ticked once per frame by ApplyInertia.
    /// </summary>
    GestureInertiaFacade inertiaLayer = new GestureInertiaFacade(true);

    bool mouseIsDown;
    Vector2 lastMouseDownPos = Vector2.zero;
    Vector2 lastMousePos = Vector2.zero;
    /// <summary>
    /// True when the current press began on button 0, false for buttons 1 or 2; it decides whether
    /// PrimaryDrag or SecondaryDrag runs.
    /// </summary>
    bool trackingPrimaryMouseDown;
    /// <summary>
    /// waitingForDoubleClick means a quick first click was released and its Click is held back;
    /// waitingForDoubleClickUp means the second press arrived and the outcome is decided on its
    /// release.
    /// </summary>
    bool waitingForDoubleClick;
    bool waitingForDoubleClickUp;
    float dragStart = 0f;
    bool dragging;
    bool primaryDrag;

    /// <summary>
    /// A drag ended by the start of a pan or zoom is reported as canceled only if it had lasted
    /// less than this many seconds.
    /// </summary>
    const float dragTimeCanBeCanceled = 1f;
    bool panning;

    bool zooming;
    ILogger _logger = null;

    /// <summary>
    /// Created lazily, so the serialized enableLogger value is read on first use, unless SetLogger
    /// has already supplied another logger.
    /// </summary>
    ILogger logger
    {
        get
        {
            return _logger ?? (_logger = new UnityLogger(enableLogger));
        }
        set
        {
            _logger = value;
        }
    }

    void Awake()
    {

    }

    bool IsMouseOutsideWindow => aux.SingletonShared<IPlatformSpecific>.Instance.IsMouseOutsideWindow;
    bool IsMouseInsideWindow => !IsMouseOutsideWindow;
    public bool IsActive { get; private set; }
    /// <summary>
    /// Deactivating ends every open gesture at once, so no handler is left holding a drag, pan,
    /// zoom or press.
    /// </summary>
    public void SetActive(bool active)
    {
        IsActive = active;
        if (!active)
        {
            ResetToDefaultState();
        }
    }

    /// <summary>
    /// A null logger is ignored, and the current one is kept.
    /// </summary>
    public void SetLogger(ILogger logger)
    {
        if (logger is null)
        {
            return;
        }

        this.logger = logger;
    }

    bool doubleClickEnabled = true;
    bool doubleClickSetExplicitly = false;
    /// <summary>
    /// Marking the choice as explicit stops ShowWarningToDisableDoubleClick from logging.
    /// </summary>
    public void ToggleDoubleClickBehaviour(bool active)
    {
        doubleClickEnabled = active;
        doubleClickSetExplicitly = true;
    }

    /// <summary>
    /// Removes all registered handlers
    /// </summary>
    public void Clear()
    {
        ResetToDefaultState();
        handlers.Clear();
    }

    /// <summary>
    /// Updates registered handlers to the specified list
    /// </summary>
    public void Refresh(List<IGestureHandler2> newHandlers)
    {
        Clear();
        // The list is copied, so later changes to the caller's list do not change which handlers
        // are fed.
        handlers = new List<IGestureHandler2>(newHandlers);
    }

    /// <summary>
    /// Drag is finished as canceled, while pan and zoom are finished with canStartInertia false;
    /// any inertia already running is stopped too.
    /// </summary>
    private void ResetToDefaultState()
    {
        mouseIsDown = false;
        waitingForDoubleClick = false;
        waitingForDoubleClickUp = false;

        // Dropping the stored touches keeps Zoom from comparing fresh touches against ones from
        // before the reset.
        prevTouch0 = null;
        prevTouch1 = null;

        FinishDrag(true);
        FinishPress();
        FinishPan(false);
        FinishZoom(false);

        blockerHandler = null;
        inertiaLayer.StopInertia();
    }

    /// <summary>
    /// Nothing is processed without handlers, and losing focus resets state, because button
    /// releases made while unfocused would never be seen.
    /// </summary>
    void Update()
    {
        if (!IsActive || handlers.Count == 0) return;
        if (!Application.isFocused)
        {
            ResetToDefaultState();
            return;
        }

        // Compares against the previous frame; drag and pan starts and zoom need this so a finger
        // landing or lifting is not read as movement of the center point.
        var noNewEvents = lastTouchCount == Input.touchCount;

        Vector2 mousePos = Input.mousePosition;

        if (Input.touchCount > 0)
        {
            // With touches present, the touches' center replaces the mouse position for all
            // detectors below.
            mousePos = aux.UnityHelpersShared.GetTouchesCenter();
        }

        mousePos = aux.UnityHelpersShared.AdoptScreenToUI(mousePos);

        Wheel(mousePos);
        // This runs before MouseDownPrimary, so a held-back click that timed out or moved too far
        // is emitted first, and a new press then counts as a fresh first click.
        StopWaitingForDoubleClick(mousePos);

        MouseDownPrimary(mousePos);
        MouseDownSecondary(mousePos);
        MouseUpPrimary(mousePos);
        MouseUpSecondary();
        RightClick(mousePos);
        Hover(mousePos);


        // Drag, pan and zoom compare against lastMousePos, which still holds the previous frame's
        // position until the end of Update.
        PrimaryDrag(mousePos, noNewEvents);
        SecondaryDrag(mousePos, noNewEvents);
        Pan(mousePos, noNewEvents);
        Zoom(mousePos, noNewEvents);

        inertiaLayer.ApplyInertia();

        // These touches are stored only after Zoom has read them, so next frame they act as the
        // previous pair.
        if (Input.touchCount > 0)
        {
            prevTouch0 = Input.GetTouch(0);

        }
        else
        {
            prevTouch0 = null;
        }

        if (Input.touchCount > 1)
        {
            prevTouch1 = Input.GetTouch(1);
        }
        else
        {
            prevTouch1 = null;
        }

        lastTouchCount = Input.touchCount;
        lastMousePos = mousePos;
    }

    bool warningShown;
    /// <summary>
    /// Logs at most once, and only while double click is still enabled by default and has not been
    /// set through ToggleDoubleClickBehaviour.
    /// </summary>
    private void ShowWarningToDisableDoubleClick()
    {
        if (doubleClickSetExplicitly)
        {
            return;
        }

        if (warningShown)
        {
            return;
        }

        if (doubleClickEnabled)
        {
            warningShown = true;
            Debug.LogWarning(aux.UnityHelpersShared.FullName(this) + " gesture system is detecting DoubleClick gesture by default, use ToggleDoubleClickBehaviour to specify desired behaviour explicitly");
        }
    }

    /// <summary>
    /// Handle mouse wheel. It calls once per event
    /// </summary>
    /// <param name="mouse">Mouse position</param>
    void Wheel(Vector2 mouse)
    {
        float mouseScroll;

        // Scroll is only read while the pointer is inside the window; if the helper reports about
        // zero, Unity's own wheel delta is used, scaled down, so a y delta of 1 becomes 0.1.
        if (IsMouseInsideWindow)
        {
            mouseScroll = InputHelper.GetScrollWheel();
            if (Mathf.Approximately(mouseScroll, 0f))
            {
                mouseScroll = Input.mouseScrollDelta.y * .1f;
            }

            if (!Mathf.Approximately(mouseScroll, 0f))
            {
                FeedGesture("Wheel",
                    h => inertiaLayer.Wheel(h, mouse, mouseScroll));
            }
        }
    }

    void MouseDownPrimary(Vector2 mouse)
    {
        // Ignored while another press is in progress, so pressing a second button does not restart
        // tracking.
        if (!mouseIsDown && Input.GetMouseButtonDown(0))
        {
            lastMouseDownPos = mouse;
            mouseIsDown = true;
            trackingPrimaryMouseDown = true;

            // A handler that accepts BlockMouseDown suppresses the press and the plain click for
            // this press.
            blockerHandler = FeedGesture("Block mouse down",
                    h => inertiaLayer.BlockMouseDown(h, lastMouseDownPos));


            // A second press inside the double-click wait is not reported as a press; only its
            // release is evaluated.
            if (waitingForDoubleClick)
            {
                waitingForDoubleClick = false;
                waitingForDoubleClickUp = true;
                return;
            }

            if (blockerHandler == null)
            {
                firstPrimaryClickTime = Time.time;

                handlerPress = FeedGesture("Press primary",
                    h => inertiaLayer.PressPrimary(h, mouse));

            }
        }
    }

    void MouseUpPrimary(Vector2 mouse)
    {
        if (!trackingPrimaryMouseDown)
            return;

        // IsMouseNotPressed also catches a release that happened in a frame this method did not
        // see.
        if (mouseIsDown && IsMouseNotPressed(0))
        {
            if (waitingForDoubleClickUp) // if we are in the middle of double click
            {
                waitingForDoubleClickUp = false;
                var doubleClickFed = false;
                if (!dragging && !panning)
                {
                    // For example, a first press at t = 1.00 and a second release at 1.30 gives
                    // 0.30 < 0.35, so a double click; a release at 1.40 falls back to Click at
                    // lastMouseDownPos, which by then holds the second press position.
                    if (Time.time - firstPrimaryClickTime < 0.35f)  // yep, double click detected
                    {
                        doubleClickFed = true;
                        FeedGesture("Double click",
                                h => inertiaLayer.DoubleClick(h, mouse));
                    }
                }
                if (!doubleClickFed)
                {
                    // the pending first click still counts as a click
                    FeedGesture("Click",
                            h => inertiaLayer.Click(h, lastMouseDownPos));
                }
            }
            else if (!waitingForDoubleClick && !dragging && !panning)   // active primary click
            {
                // For example, a press at t = 1.00 released at 1.10 is within 0.15 s, so the Click
                // is held back; released at 1.20, it is fed at once unless a blocker took the
                // press.
                if (doubleClickEnabled && Time.time - firstPrimaryClickTime < 0.15f) // waiting for double click
                {
                    waitingForDoubleClick = true;
                }
                else if (blockerHandler == null)
                {
                    // double click is not enabled || time limit exceeded
                    FeedGesture("Click",
                            h => inertiaLayer.Click(h, lastMouseDownPos));
                }
            }
            // Drag and press are ended on every primary release, whichever branch above ran.
            mouseIsDown = false;
            FinishDrag(false);
            FinishPress();
        }
    }

    /// <summary>
    /// Runs even when no press was fed, so handlerPress may be null here.
    /// </summary>
    void FinishPress()
    {
        logger.Log($"[{handlerPress}] Finish press");
        inertiaLayer.PressUpPrimary(handlerPress);
        handlerPress = null;
    }

    void MouseDownSecondary(Vector2 mouse)
    {
        // Buttons 1 and 2 share one tracking path; they can start a secondary drag but never a
        // press or click.
        if (!mouseIsDown && (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
        {
            lastMouseDownPos = mouse;
            mouseIsDown = true;
            trackingPrimaryMouseDown = false;
        }
    }

    void MouseUpSecondary()
    {
        // Both secondary buttons must be up before the press ends.
        if (!trackingPrimaryMouseDown && mouseIsDown && IsMouseNotPressed(1) && IsMouseNotPressed(2))
        {
            mouseIsDown = false;
            FinishDrag(false);
        }
    }


    void RightClick(Vector2 mouse)
    {
        // Fired on every release of button 1, straight on each handler without the facade, whether
        // or not a drag happened.
        if (Input.GetMouseButtonUp(1))
        {
            FeedGesture("Right click",
                            h => h.RightClick(mouse));
        }
    }

    bool IsMouseNotPressed(int indx)
    {
        // True on the frame of release or whenever the button is not held.
        return Input.GetMouseButtonUp(indx) || !Input.GetMouseButton(indx);
    }


    void Hover(Vector2 mouse)
    {
        // Hover is offered only while no button is held, and only when a mouse device is present.
        if (!mouseIsDown && Input.mousePresent)
        {
            FeedGesture("Hover",
                            h => inertiaLayer.Hover(h, mouse));
        }
    }

    void StopWaitingForDoubleClick(Vector2 mouse)
    {
        if (waitingForDoubleClick)
        {
            // The held-back click is released after 0.35 s from the first press, at once if double
            // click was turned off meanwhile, or when the pointer has moved past the shared
            // distance threshold.
            var noDoubleClickTimeleft = !doubleClickEnabled || Time.time - firstPrimaryClickTime >= 0.35f;
            var noDoubleClickClose = (mouse - lastMouseDownPos).sqrMagnitude >= GestureSystem.doubleClickThresholdSqr;

            if (noDoubleClickTimeleft || noDoubleClickClose)
            {
                
                waitingForDoubleClick = false;

                FeedGesture("Click",
                        h => inertiaLayer.Click(h, lastMouseDownPos));

            }
        }
    }

    /// <summary>
    /// Calls proper events when primary mouse is down and user is moving mouse
    /// </summary>
    /// <param name="mouse">Mouse position</param>
    /// <param name="touchesCountSame">Are touches count was equal on current frame and previous</param>
    void PrimaryDrag(Vector2 mouse, bool touchesCountSame)
    {
        if (!trackingPrimaryMouseDown)
            return;

        if (panning) //Pan used gesture
            return;

        if (!dragging)
        {
            if (mouseIsDown && touchesCountSame && Input.touchCount <= 1)
            {
                var totalOffset = mouse - lastMouseDownPos;
                // The squared offset must exceed 25, i.e. more than 5 units; an offset of (3,4)
                // gives exactly 25 and does not start, while (4,4) gives 32 and does.
                if (totalOffset.sqrMagnitude > 25f) // do not process very small gestures
                {
                    dragStart = Time.time;
                    dragging = true;
                    primaryDrag = true;
                    handlerDrag = FeedGesture("Drag start",
                        h => inertiaLayer.DragStart(h, lastMouseDownPos, totalOffset));
                }
            }
        }
        else
        {
            if (mouseIsDown && touchesCountSame && Input.touchCount <= 1) // already dragging
            {
                // After the start, each frame sends only the per-frame step from the previous
                // position to the handler that accepted the start.
                var delta = mouse - lastMousePos;
                logger.Log($"[{handlerDrag}] Drag");
                inertiaLayer?.Drag(handlerDrag, lastMousePos, delta);
            }
        }
    }

    /// <summary>
    /// Processes secondary mouse dragging events
    /// </summary>
    /// <param name="mouse">Mouse position</param>
    /// <param name="touchesCountSame">Are touches count was equal on current frame and previous</param>
    void SecondaryDrag(Vector2 mouse, bool touchesCountSame)
    {
        // Runs only for presses on buttons 1 or 2; it shares dragging with PrimaryDrag, and
        // primaryDrag records which kind is open.
        if (trackingPrimaryMouseDown)
            return;

        if (panning) //Pan used gesture
            return;

        if (!dragging)
        {
            if (mouseIsDown && touchesCountSame && Input.touchCount <= 1)
            {
                var totalOffset = mouse - lastMouseDownPos;
                if (totalOffset.sqrMagnitude > 25f) // do not process very small gestures
                {
                    dragging = true;
                    dragStart = Time.time;
                    primaryDrag = false;
                    handlerDrag = FeedGesture("Drag start secondary",
                        h => inertiaLayer.DragStartSecondary(h, lastMouseDownPos, totalOffset));
                }
            }
        }
        else
        {
            if (mouseIsDown && touchesCountSame && Input.touchCount <= 1) // already dragging
            {
                var delta = mouse - lastMousePos;
                logger.Log($"[{handlerDrag}] Drag secondary");
                inertiaLayer.DragSecondary(handlerDrag, lastMousePos, delta);
            }
        }
    }

    /// <summary>
    /// primaryDrag chooses which finish call the facade receives; dragging is cleared even when no
    /// drag was open.
    /// </summary>
    void FinishDrag(bool canceled)
    {
        if (dragging)
        {
            if (primaryDrag) 
            {
                inertiaLayer.FinishDrag(handlerDrag, canceled);
            } 
            else 
            {
                inertiaLayer.FinishDragSecondary(handlerDrag, canceled);
            }
            logger.Log($"[{handlerDrag}] Finish drag. Primary : {primaryDrag}. Canceled : {canceled}");
            handlerDrag = null;
        }
        dragging = false;
    }

    void CancelDragByTimePassed()
    {
        if (dragging)
        {
            // For example, a drag started at t = 5.0 and cut short by a pan at 5.6 is canceled; at
            // 6.2 it counts as finished normally.
            var canceled = Time.time - dragStart < dragTimeCanBeCanceled;
            FinishDrag(canceled);
        }
    }

    void Pan(Vector2 center, bool touchesCountSame)
    {
        if (!panning)
        {
            // A pan starts only with exactly two touches whose count did not change this frame and
            // whose center moved; a running drag is ended first.
            if (Input.touchCount == 2 && touchesCountSame)
            {
                var offset = center - lastMousePos;
                if (offset.magnitude > 0f)
                {
                    CancelDragByTimePassed();
                    panning = true;
                    handlerPan = FeedGesture("Pan",
                        h => inertiaLayer.PanStart(h, lastMousePos, offset));
                }
            }
        }
        else
        {
            // Once running, the pan ignores count changes until the touch count leaves two, then
            // finishes with inertia allowed.
            if (Input.touchCount == 2)
            {
                var offset = center - lastMousePos;
                logger.Log($"[{handlerPan}] Pan in progress");
                inertiaLayer?.Pan(handlerPan, lastMousePos, offset);
            }
            else
            {
                FinishPan(true);
            }
        }
    }

    void FinishPan(bool canStartInertia)
    {
        if (panning)
        {
            logger.Log($"[{handlerPan}] Finish pan");
            inertiaLayer.FinishPan(handlerPan, canStartInertia);
            handlerPan = null;
            // Clearing mouseIsDown keeps the touch that remains from being treated as a still-held
            // press.
            mouseIsDown = false;
        }
        panning = false;
    }

    void Zoom(Vector2 mouse, bool touchesCountSame)
    {
        // Zoom needs two touches now and both touches from the previous frame; otherwise any open
        // zoom ends with inertia allowed.
        if (!touchesCountSame || Input.touchCount != 2 || prevTouch0 is null || prevTouch1 is null)
        {
            FinishZoom(true);
            return;
        }

        var tOffset1_1 = Input.GetTouch(0).position;
        var tOffset1_2 = Input.GetTouch(1).position;

        float dist1 = Vector2.Distance(tOffset1_1, tOffset1_2);

        var tOffset2_1 = prevTouch0.Value.position;
        var tOffset2_2 = prevTouch1.Value.position;

        float dist2 = Vector2.Distance(tOffset2_1, tOffset2_2);

        var middle = (tOffset1_1 + tOffset1_2) * .5f;
        // Ratio of current to previous finger distance: 100 apart last frame and 110 now gives
        // 1.1, so middleZoom is 0.1; pinching from 100 to 90 gives -0.1.
        var zoomDelta = dist1 / dist2;

        var zoomCenter = aux.UnityHelpersShared.AdoptScreenToUI(middle);
        var middleZoom = zoomDelta - 1f;

        if (!zooming)
        {
            // Changes smaller than 0.001 in either direction do not start a zoom.
            if (Mathf.Abs(middleZoom) >= 0.001f)
            {
                CancelDragByTimePassed();
                // A pinch cancels any pending double click, so lifting the fingers is not read as
                // its second click.
                waitingForDoubleClick = false;
                waitingForDoubleClickUp = false;
                zooming = true;
                handlerZoom = FeedGesture("Zoom",
                        h => inertiaLayer.ZoomGesture(h, zoomCenter, middleZoom));

            }
        }
        else
        {
            logger.Log($"[{handlerZoom}] Zoom in progress");
            inertiaLayer?.ZoomGesture(handlerZoom, zoomCenter, middleZoom);
        }
    }

    void FinishZoom(bool canStartInertia)
    {
        if (zooming)
        {
            logger.Log($"[{handlerZoom}] Finish zoom");
            inertiaLayer.FinishZoom(handlerZoom, canStartInertia);
            handlerZoom = null;
        }
        zooming = false;
    }

    /// <summary>
    /// Each holds the handler that accepted a gesture's start, or null if none did, so continuation
    /// and finish calls reach only that handler.
    /// </summary>
    IGestureHandler2 handlerDrag;
    IGestureHandler2 handlerPress;
    IGestureHandler2 handlerPan;
    IGestureHandler2 handlerZoom;
    IGestureHandler2 blockerHandler;

    /// <summary>
    /// Returns the first handler, counted from the end of the list, whose callback returns true,
    /// skipping null entries; null means no handler took the gesture.
    /// </summary>
    IGestureHandler2 FeedGesture(string gestureName, System.Func<IGestureHandler2, bool> gesture)
    {
        for (int i = handlers.Count - 1; i >= 0; i--)
        {
            var hand = handlers[i];
            if (hand != null)
            {
                if (gesture.Invoke(hand))
                {
                    logger.Log($"[HANDLER:{hand}] Gesture: {gestureName}");
                    return hand;
                }
            }
        }
        logger.Log($"[Not handled] Gesture: {gestureName}");
        return null;
    }

    int lastTouchCount;

    Touch? prevTouch0;
    Touch? prevTouch1;



    /// <summary>
    /// Writes through Debug.LogError and skips a message equal to the previous one, so per-frame
    /// messages such as Drag appear once per run of repeats.
    /// </summary>
    private class UnityLogger: ILogger
    {
        bool enabled;
        string lastText;
        public UnityLogger(bool enabled)
        {
            this.enabled = enabled;
        }

        public void Log(string text)
        {
            // lastText is updated even while disabled or when the text repeats.
            var log = enabled && lastText != text;
            lastText = text;
            if (log)
            {
                Debug.LogError(text);
            }
        }
    }


    Vector2 testZoomStart;
    public interface ILogger
    {
        void Log(string text);
    }

}
