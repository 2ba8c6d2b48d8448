/*
 * Wraps calls into IGestureHandler2 and IGestureHandler3D handlers with the drag and zoom inertia
 * inherited from GestureInertiaLayer. Most inputs that begin or continue a gesture first call
 * StopInertia. That ends any running inertia and fires its finish callback, so the handler sees
 * the old gesture close before the new input arrives. Drag, pan and zoom inputs are also recorded
 * into dragInertia or zoomInertia. The Finish methods then use the last recorded input to start
 * inertia when the setting and the handler allow it. While inertia runs, ApplyInertia keeps
 * replaying Drag, Pan or ZoomGesture calls into the same handler, and drag and pan finishes are
 * delayed until it stops.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

public class GestureInertiaFacade : GestureInertiaLayer
{
    public GestureInertiaFacade(bool IsLogicalPixels)
        : base(IsLogicalPixels)
    {
    }

    /// <summary>
    /// Unlike most entry points here, the press-up calls leave any running inertia untouched.
    /// </summary>
    public void PressUpPrimary(IGestureHandler2 handler)
    {
        if (handler != null)
        {
            handler.PressUpPrimary();
        }
    }

    public void PressUpPrimary(IGestureHandler3D handler)
    {
        if (handler != null)
        {
            handler.PressUpPrimary();
        }
    }

    /// <summary>
    /// Each pass-through below returns false for a null handler and otherwise returns whatever the
    /// handler reports; StopInertia still runs first even when the handler is null.
    /// </summary>
    public bool Wheel(IGestureHandler2 handler, Vector2 mouse, float mouseScroll)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.Wheel(mouse, mouseScroll);
    }

    public bool BlockMouseDown(IGestureHandler2 handler, Vector2 lastMouseDownPos)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.BlockMouseDown(lastMouseDownPos);
    }

    public bool BlockMouseDown(IGestureHandler3D handler, Vector2 lastMouseDownPos)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.BlockMouseDown(lastMouseDownPos);
    }

    public bool PressPrimary(IGestureHandler2 handler, Vector2 mouse)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.PressPrimary(mouse);
    }

    public bool PressPrimary(IGestureHandler3D handler, Vector2 mouse, bool afterDoubleTap)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.PressPrimary(mouse, afterDoubleTap);
    }

    public bool DoubleClick(IGestureHandler2 handler, Vector2 mouse)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.DoubleClick(mouse);
    }

    public bool DoubleClick(IGestureHandler3D handler, Vector2 mouse)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.DoubleClick(mouse);
    }

    public bool Click(IGestureHandler2 handler, Vector2 mouse)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.Click(mouse);
    }

    public bool Click(IGestureHandler3D handler, Vector2 mouse)
    {
        StopInertia();
        if (handler == null)
            return false;
        return handler.Click(mouse);
    }

    /// <summary>
    /// Along with PressUpPrimary, Hover leaves inertia running, so moving the pointer without
    /// pressing does not cut off a glide.
    /// </summary>
    public bool Hover(IGestureHandler2 handler, Vector2 mouse)
    {
        if (handler == null)
            return false;
        return handler.Hover(mouse);
    }

    public bool DragStart(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        // The starting offset is recorded too, so a drag that ends right after DragStart still has
        // a last delta for inertia.
        dragInertia.RecordUserInput(mouse, offset);
        if (handler == null)
            return false;
        return handler.DragStart(mouse, offset);
    }

    public bool DragStart(IGestureHandler3D handler, Vector2 mouse, Vector2 offset, bool afterDoubleTap)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler == null)
            return false;
        return handler.DragStart(mouse, offset, afterDoubleTap);
    }

    public bool DragStartSecondary(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler == null)
            return false;
        return handler.DragStartSecondary(mouse, offset);
    }

    public bool PanStart(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler == null)
            return false;
        return handler.PanStart(mouse, offset);
    }

    public bool PanStart(IGestureHandler3D handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler == null)
            return false;
        return handler.PanStart(mouse, offset);
    }

    public void Drag(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        // Each move overwrites the recorded input, so only the last offset before the finish call
        // sets the inertia speed and direction.
        dragInertia.RecordUserInput(mouse, offset);
        if (handler != null)
            handler.Drag(mouse, offset);
    }

    public void Drag(IGestureHandler3D handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler != null)
            handler.Drag(mouse, offset);
    }

    public void DragSecondary(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler != null)
            handler.DragSecondary(mouse, offset);
    }

    public void Pan(IGestureHandler2 handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler != null)
            handler.Pan(mouse, offset);
    }

    public void Pan(IGestureHandler3D handler, Vector2 mouse, Vector2 offset)
    {
        StopInertia();
        dragInertia.RecordUserInput(mouse, offset);
        if (handler != null)
            handler.Pan(mouse, offset);
    }

    public void FinishDrag(IGestureHandler2 handler, bool canceled)
    {
        if (handler == null) return;

        // Inertia needs the global setting above its threshold, a handler that implements
        // IHaveInertia, and a drag that was not canceled.
        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            handler is IHaveInertia &&
            !canceled;

        // The && short-circuits, so dragInertia.Start only runs when inertia is allowed; Start can
        // still refuse when inertia is already running or the last recorded offset is under its
        // minimum length. The callbacks replay further Drag calls into this handler and call its
        // FinishDrag when the inertia stops.
        bool inertiaStarted =
            inertiaAllowed &&
            dragInertia.Start(currentTime, delegate (Vector2 mousefrom, Vector2 delta)
            {
                handler.Drag(mousefrom, delta);
            },
            delegate (bool _canceled)
            {
                handler.FinishDrag(_canceled);
            });

        // Without inertia the handler is finished at once with the caller's flag; with inertia its
        // FinishDrag waits for the finish callback, which DragInertia.Stop invokes with false.
        if (!inertiaStarted)
            handler.FinishDrag(canceled);
    }

    public void FinishDrag(IGestureHandler3D handler, bool canceled)
    {
        if (handler == null) return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            handler is IHaveInertia &&
            !canceled;

        bool inertiaStarted =
            inertiaAllowed &&
            dragInertia.Start(currentTime, delegate (Vector2 mousefrom, Vector2 delta)
            {
                handler.Drag(mousefrom, delta);
            },
            delegate (bool _canceled)
            {
                handler.FinishDrag(_canceled);
            });

        if (!inertiaStarted)
            handler.FinishDrag(canceled);
    }

    /// <summary>
    /// Same flow as FinishDrag, but the inertia replays DragSecondary and ends with
    /// FinishDragSecondary.
    /// </summary>
    public void FinishDragSecondary(IGestureHandler2 handler, bool canceled)
    {
        if (handler == null) return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            handler is IHaveInertia &&
            !canceled;

        bool inertiaStarted =
            inertiaAllowed &&
            dragInertia.Start(currentTime, delegate (Vector2 mousefrom, Vector2 delta)
            {
                handler.DragSecondary(mousefrom, delta);
            },
            delegate (bool _canceled)
            {
                handler.FinishDragSecondary(_canceled);
            });

        if (!inertiaStarted)
            handler.FinishDragSecondary(canceled);
    }

    /// <summary>
    /// Here the caller decides through canStartInertia instead of a canceled flag, and the finish
    /// callback ignores its flag because FinishPan takes none.
    /// </summary>
    public void FinishPan(IGestureHandler2 handler, bool canStartInertia)
    {
        if (handler == null) return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            canStartInertia &&
            handler is IHaveInertia;

        bool inertiaStarted =
            inertiaAllowed &&
            dragInertia.Start(currentTime, delegate (Vector2 mousefrom, Vector2 delta)
            {
                handler.Pan(mousefrom, delta);
            },
            delegate (bool _canceled)
            {
                handler.FinishPan();
            });

        if (!inertiaStarted)
            handler.FinishPan();
    }

    /// <summary>
    /// 3D counterpart of the pan finish, with the same deferred FinishPan.
    /// </summary>
    public void FinishPan(IGestureHandler3D handler, bool canStartInertia)
    {
        if (handler == null) return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            canStartInertia &&
            handler is IHaveInertia;

        bool inertiaStarted =
            inertiaAllowed &&
            dragInertia.Start(currentTime, delegate (Vector2 mousefrom, Vector2 delta)
            {
                handler.Pan(mousefrom, delta);
            },
            delegate (bool _canceled)
            {
                handler.FinishPan();
            });

        if (!inertiaStarted)
            handler.FinishPan();
    }

    public bool ZoomGesture(IGestureHandler2 handler, Vector2 center, float delta)
    {
        StopInertia();
        // Only the latest center and delta are kept, so the final pinch step decides the zoom
        // inertia.
        zoomInertia.RecordUserInput(center, delta);
        if (handler == null)
            return false;
        return handler.ZoomGesture(center, delta);
    }

    public bool ZoomGesture(IGestureHandler3D handler, Vector2 center, float delta)
    {
        StopInertia();
        zoomInertia.RecordUserInput(center, delta);
        if (handler == null)
            return false;
        return handler.ZoomGesture(center, delta);
    }

    /// <summary>
    /// No finish call is made on the handler; when allowed, the zoom inertia only replays
    /// ZoomGesture with further deltas. Start returns without effect when the last delta's
    /// magnitude is under its minimum, so small pinches end here with nothing more.
    /// </summary>
    public void FinishZoom(IGestureHandler2 handler, bool canStartInertia)
    {
        if (handler == null)
            return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            canStartInertia &&
            handler is IHaveInertia;

        if (inertiaAllowed)
        {
            // The lambda adapts the handler's bool-returning ZoomGesture to the void ZoomAction
            // delegate, and its result is discarded.
            zoomInertia.Start(
                currentTime,
                (c, d) => handler.ZoomGesture(c, d)
            );
        }
    }

    public void FinishZoom(IGestureHandler3D handler, bool canStartInertia)
    {
        if (handler == null)
            return;

        bool inertiaAllowed =
            GetInertiaIsAllowed &&
            canStartInertia &&
            handler is IHaveInertia;

        if (inertiaAllowed)
        {
            zoomInertia.Start(
                currentTime,
                (c, d) => handler.ZoomGesture(c, d)
            );
        }
    }
}
