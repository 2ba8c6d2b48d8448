/*
 * Combines a list of gesture handlers into one, offering each incoming gesture to the handlers
 * from the last in the list to the first until one reports it handled. Handlers that also
 * implement the advanced interface are kept in a second list, and only that list receives right
 * clicks. A successful DragStart or Press remembers the accepting handler, and later Drag,
 * FinishDrag and PressUp calls go straight to it without searching again. Refresh replaces both
 * lists together, so they stay in step.
 */
using iGUI;
using System.Collections.Generic;
using UnityEngine;

public class AdvancedMultiGestureHandler : IAdvancedGestureHandler
{
    /// <summary>
    /// Every handler in the order given; later entries get the first chance at each gesture.
    /// </summary>
    private readonly List<IGestureHandler> handlers = new List<IGestureHandler>();
    /// <summary>
    /// Handlers from the main list that implement IAdvancedGestureHandler, in the same relative
    /// order; RightClick searches only these.
    /// </summary>
    private readonly List<IAdvancedGestureHandler> advancedHandlers = new List<IAdvancedGestureHandler>();

    /// <summary>
    /// Set by an accepted DragStart and kept until the next accepted one; Drag and FinishDrag do
    /// nothing while it is null.
    /// </summary>
    private IGestureHandler lastDragHandler;
    private IGestureHandler lastPressHandler;

    public AdvancedMultiGestureHandler(List<IGestureHandler> handlers)
    {
        Refresh(handlers);
    }

    public AdvancedMultiGestureHandler(List<IAdvancedGestureHandler> handlers)
    {
        Refresh(handlers);
    }

    public AdvancedMultiGestureHandler(params IGestureHandler[] handlers)
    {
        Refresh(handlers);
    }

    public void Refresh(List<IGestureHandler> handlers)
    {
        // Clearing first makes the call replace the current handlers instead of appending to them.
        Clear();
        this.handlers.AddRange(handlers);
        foreach (var handler in handlers)
        {
            if (handler is IAdvancedGestureHandler advancedHandler)
                advancedHandlers.Add(advancedHandler);
        }
    }

    public void Refresh(List<IAdvancedGestureHandler> handlers)
    {
        Clear();
        this.handlers.AddRange(handlers);
        this.advancedHandlers.AddRange(handlers);
    }

    public void Refresh(params IGestureHandler[] handlers)
    {
        Clear();
        this.handlers.AddRange(handlers);
        foreach (var handler in handlers)
        {
            if (handler is IAdvancedGestureHandler advancedHandler)
                advancedHandlers.Add(advancedHandler);
        }
    }

    public void Clear()
    {
        handlers.Clear();
        advancedHandlers.Clear();
    }

    /// <summary>
    /// Walks the list backwards, skipping null entries, and returns the index of the first handler
    /// whose callback returns true, or -1 if none does. With handlers [A, B] that both accept a
    /// click, B handles it and A is never called.
    /// </summary>
    private int ConsumeGesture(System.Func<IGestureHandler, bool> gesture)
    {
        for (int i = handlers.Count - 1; i >= 0; i--)
        {
            var handler = handlers[i];
            if (handler != null && gesture(handler))
                return i;
        }
        return -1;
    }

    private int ConsumeAdvancedGesture(System.Func<IAdvancedGestureHandler, bool> gesture)
    {
        for (int i = advancedHandlers.Count - 1; i >= 0; i--)
        {
            var handler = advancedHandlers[i];
            if (handler != null && gesture(handler))
                return i;
        }
        return -1;
    }

    #region IGestureHandler
    bool IGestureHandlerBase.BlockMouseDown(Vector2 mouse)
    {
        return ConsumeGesture(h => h.BlockMouseDown(mouse)) >= 0;
    }

    bool IGestureHandlerBase.Click(Vector2 mouse)
    {
        return ConsumeGesture(h => h.Click(mouse)) >= 0;
    }

    bool IGestureHandlerBase.DoubleClick(Vector2 mouse)
    {
        return ConsumeGesture(h => h.DoubleClick(mouse)) >= 0;
    }

    bool IGestureHandler.Press(Vector2 mouse)
    {
        var index = ConsumeGesture(h => h.Press(mouse));
        if (index >= 0)
        {
            // Remembered so that PressUp reaches the handler that took this press.
            lastPressHandler = handlers[index];
            return true;
        }
        return false;
    }

    bool IGestureHandlerBase.Hover(Vector2 mouse)
    {
        return ConsumeGesture(h => h.Hover(mouse)) >= 0;
    }

    bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        var index = ConsumeGesture(h => h.DragStart(mouseFrom, delta));
        if (index >= 0)
        {
            lastDragHandler = handlers[index];
            return true;
        }
        return false;
    }

    void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta)
    {
        lastDragHandler?.Drag(mouseFrom, delta);
    }

    void IGestureHandler.FinishDrag()
    {
        lastDragHandler?.FinishDrag();
    }

    bool IGestureHandlerBase.Wheel(Vector2 center, float value)
    {
        return ConsumeGesture(h => h.Wheel(center, value)) >= 0;
    }

    bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value)
    {
        return ConsumeGesture(h => h.ZoomGesture(center, value)) >= 0;
    }
    #endregion

    #region IAdvancedGestureHandler
    public void PressUp()
    {
        // PressUp is forwarded only when the pressed handler also implements the advanced
        // interface; the stored handler is not cleared here.
        if (lastPressHandler != null && lastPressHandler is IAdvancedGestureHandler advancedHandler)
            advancedHandler.PressUp();
    }

    public bool RightClick(Vector2 mouse)
    {
        return ConsumeAdvancedGesture(h => h.RightClick(mouse)) >= 0;
    }
    #endregion
}
