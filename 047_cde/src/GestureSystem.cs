/*
 * Polls Unity mouse and touch input each frame and turns it into wheel, hover, press, click,
 * double-click, drag, right-click and two-finger zoom gestures. Touch input is reduced to the
 * center of all touches, and both sources are converted to UI coordinates before use. Each gesture
 * is offered to the handlers from last to first, and the first that returns true takes it. The
 * drag and press handlers found this way keep that gesture until mouse-up or a reset. Nothing is
 * dispatched until Refresh supplies handlers and SetActive(true) is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class GestureSystem : MonoBehaviour
{
    List<IGestureHandler> handlers = new List<IGestureHandler>();
    List<IAdvancedGestureHandler> advancedHandlers = new List<IAdvancedGestureHandler>();

    Vector2 lastMouseDownPos = Vector2.zero;
    Vector2 lastMousePos = Vector2.zero;
    float firstClickTime;
    bool mouseIsDown;
    bool waitingForDoubleClick;
    bool waitingForDoubleClickUp;
    bool drag;

    IGestureHandler handlerDrag;
    IGestureHandler handlerPress;
    IGestureHandler blockerHandler;

    public const float fistClickOfDoubleClickInterval = 0.15f;
    public const float doubleClickInterval = 0.35f;
    public const float sqrDragThreshold = 5.0f * 5.0f;

    int lastTouchCount;

    /// <summary>
    /// Touches get a larger tolerance: a pending double-click is cancelled by 5 pixels of movement
    /// with the mouse, 18 with touches.
    /// </summary>
    public static float doubleClickThresholdSqr
    {
        get
        {
            if (Input.touchCount == 0)
            {
                return sqrDragThreshold;
            }
            else
            {
                return 18f * 18f;
            }
        }
    }

    /// <summary>
    /// Previous frame's two touches, kept only while exactly two are down, so the pinch ratio
    /// compares consecutive frames.
    /// </summary>
    Nullable<Touch> prevZoomTouch0;
    Nullable<Touch> prevZoomTouch1;

    public bool IsActive
    {
        get; private set;
    }

    public void SetActive(bool active)
    {
        IsActive = active;

        if (!active)
            ResetToDefaultState();
    }

    public void Clear()
    {
        ResetToDefaultState();
        handlers.Clear();
    }

    /// <summary>
    /// The list is copied, and the handlers that also implement IAdvancedGestureHandler are
    /// collected for right-click and press-up.
    /// </summary>
    public void Refresh(List<IGestureHandler> newHandlers)
    {
        Clear();
        handlers = new List<IGestureHandler>(newHandlers);
    
        advancedHandlers = new List<IAdvancedGestureHandler>();
        foreach(var h in handlers)
        {
            if(h is IAdvancedGestureHandler a)
            {
                advancedHandlers.Add(a);
            }
        }
    }

    void ResetToDefaultState()
    {
        mouseIsDown = false;

        waitingForDoubleClick = false;
        waitingForDoubleClickUp = false;

        prevZoomTouch0 = null;
        prevZoomTouch1 = null;

        FinishDrag();
        FinishPress();
    }

    /// <summary>
    /// Only a drag that actually started gets FinishDrag, sent to the handler that accepted
    /// DragStart.
    /// </summary>
    void FinishDrag()
    {
        if (drag)
        {
            if (handlerDrag != null)
                handlerDrag.FinishDrag();
        }
        drag = false;
    }

    void FinishPress()
    {
        if (handlerPress != null)
        {
            (handlerPress as IAdvancedGestureHandler)?.PressUp();
            handlerPress = null;
        }
        drag = false;
    }

    void Update()
    {
        if (!IsActive) return;
        if (handlers.Count == 0) return;
        // Losing focus ends any drag or press, drops pending clicks and skips the rest of the
        // frame.
        if (!Application.isFocused)
        {
            ResetToDefaultState();
            return;
        }

        Vector2 mouse = Input.mousePosition;
        if (Input.touchCount > 0)
            mouse = aux.UnityHelpersShared.GetTouchesCenter();

        mouse = UnityHelpersShared.AdoptScreenToUI(mouse);

        if (!aux.SingletonShared<IPlatformSpecific>.Instance.IsMouseOutsideWindow)
        {
            float mouseScroll = InputHelper.GetScrollWheel();
            // Falls back to Unity's scroll delta scaled by 0.1 when the helper reports no scroll.
            if (Mathf.Approximately(mouseScroll, 0.0f))
                mouseScroll = Input.mouseScrollDelta.y * 0.1f;
            if (!Mathf.Approximately(mouseScroll, 0.0f))
                ConsumeGesture(h => h.Wheel(mouse, mouseScroll));
        }

        // A pending first click becomes a plain Click once 0.35 s has passed since it was pressed
        // or the pointer moves past the double-click threshold.
        if (waitingForDoubleClick)
        {
            if (Time.time - firstClickTime >= doubleClickInterval ||
                (mouse - lastMouseDownPos).sqrMagnitude >= doubleClickThresholdSqr)
            {
                waitingForDoubleClick = false;
                ConsumeGesture(h => h.Click(lastMouseDownPos));
            }
        }

        if (Input.GetMouseButtonDown(0))
        {
            lastMouseDownPos = mouse;

            mouseIsDown = true;

            blockerHandler = ConsumeGesture(h => h.BlockMouseDown(lastMouseDownPos));

            // A press while a click is pending is the second half of a double-click: no Press is
            // sent and firstClickTime keeps the first press time.
            if (waitingForDoubleClick)
            {
                waitingForDoubleClick = false;
                waitingForDoubleClickUp = true;
            }
            else if (blockerHandler == null)
            {
                firstClickTime = Time.time;
                handlerPress = ConsumeGesture(h => h.Press(mouse));
            }
        }

        if (Input.GetMouseButtonUp(1))
        {
            ConsumeAdvancedGesture(h => h.RightClick(mouse));
        }

        if (!mouseIsDown && Input.mousePresent)
            ConsumeGesture(h => h.Hover(mouse));

        // Drag and zoom skip frames where the touch count changed, so deltas are never taken
        // between different touch sets.
        bool touchesCountSame = (lastTouchCount == Input.touchCount);

        if (mouseIsDown && Input.GetMouseButton(0) && touchesCountSame)
        {
            bool dragStarted = drag;

            if (!drag && (mouse - lastMouseDownPos).sqrMagnitude > sqrDragThreshold)
            {
                drag = true;
                // For the mouse, the first drag delta runs from the press point and covers the
                // motion under the threshold; with touches it runs from the previous frame's
                // center.
                if (Input.touchCount == 0)
                    lastMousePos = lastMouseDownPos;
                handlerDrag = null;
            }

            if (drag)
            {
                Vector2 deltaOffset = mouse - lastMousePos;

                // The handler that accepts DragStart gets all later Drag calls; if none accepts,
                // the drag reaches no handler.
                if (!dragStarted)
                    handlerDrag = ConsumeGesture(h => h.DragStart(lastMousePos, deltaOffset));
                else if (handlerDrag != null)
                    handlerDrag.Drag(lastMousePos, deltaOffset);
            }
        }

        DetectZoomGesture(touchesCountSame);

        if (mouseIsDown && Input.GetMouseButtonUp(0))
        {
            if (waitingForDoubleClickUp)
            {
                waitingForDoubleClickUp = false;
                // Example: first press at 0 and second release at 0.3 gives DoubleClick at the
                // release point; a release at 0.4, or after dragging, gives a Click at the second
                // press point.
                if (!drag && Time.time - firstClickTime < doubleClickInterval)
                    ConsumeGesture(h => h.DoubleClick(mouse));
                else
                    ConsumeGesture(h => h.Click(lastMouseDownPos));
            }
            else if(!waitingForDoubleClick && !drag)
            {
                // A release within 0.15 s of the press may start a double-click, so the Click
                // waits; a slower release clicks at once unless a handler blocked the press. A
                // release at 0.1 waits, while one at 0.2 clicks.
                if (Time.time - firstClickTime < fistClickOfDoubleClickInterval)
                    waitingForDoubleClick = true;
                else if(blockerHandler == null)
                    ConsumeGesture(h => h.Click(lastMouseDownPos));
            }

            mouseIsDown = false;

            FinishDrag();
            FinishPress();
        }

        lastTouchCount = Input.touchCount;
        lastMousePos = mouse;
    }

    void DetectZoomGesture(bool touchesCountSame)
    {
        // Pinch delta is the ratio of finger distances minus one, so 100 to 110 pixels gives 0.1.
        // The first frame with two fingers only stores the touches.
        if (mouseIsDown && touchesCountSame && Input.touchCount == 2 && prevZoomTouch0 != null && prevZoomTouch1 != null)
        {   // zoom
            Vector2 pos0 = Input.GetTouch(0).position;
            Vector2 pos1 = Input.GetTouch(1).position;
            float newDistance = Vector2.Distance(pos0, pos1);
            Vector2 prevPos0 = (Vector2)prevZoomTouch0.Value.position;
            Vector2 prevPos1 = (Vector2)prevZoomTouch1.Value.position;
            float oldDistance = Vector2.Distance(prevPos0, prevPos1);
            Vector2 zoomCenter = (pos0 + pos1) * 0.5f;
            float delta = newDistance / oldDistance;
            ZoomTablet(delta - 1.0f, UnityHelpersShared.AdoptScreenToUI(zoomCenter));
        }
        if (Input.touchCount == 2)
        {
            prevZoomTouch0 = Input.GetTouch(0);
            prevZoomTouch1 = Input.GetTouch(1);
        }
        else
        {
            prevZoomTouch0 = null;
            prevZoomTouch1 = null;
        }
    }

    void ZoomTablet(float delta, Vector2 center)
    {
        if (!IsActive) return;
        if (handlers.Count == 0) return;

        // Zooming cancels any pending click or double-click.
        waitingForDoubleClick = false;
        waitingForDoubleClickUp = false;
        ConsumeGesture(h => h.ZoomGesture(center, delta));
    }

    /// <summary>
    /// Later handlers get first refusal; null entries are skipped, and null is returned when none
    /// accepts.
    /// </summary>
    IGestureHandler ConsumeGesture(Func<IGestureHandler, bool> gesture)
    {
        for (int index = handlers.Count - 1; index >= 0; index--)
        {
            IGestureHandler handler = handlers[index];
            if (handler == null)
                continue;
            if (gesture(handler))
                return handler;
        }
        return null;
    }

    IAdvancedGestureHandler ConsumeAdvancedGesture(Func<IAdvancedGestureHandler, bool> gesture)
    {
        for (int index = advancedHandlers.Count - 1; index >= 0; index--)
        {
            IAdvancedGestureHandler handler = advancedHandlers[index];
            if (handler == null)
                continue;
            if (gesture(handler))
                return handler;
        }
        return null;
    }
}
