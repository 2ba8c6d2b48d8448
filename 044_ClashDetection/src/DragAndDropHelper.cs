/*
 * Tracks a press-and-drag gesture as a small state machine and decides when a drag may begin.
 * OnPress enters WaitForTimer, and the owner must call Tick each frame. Once the delay has passed,
 * Tick starts the drag directly for touch, or moves to WaitForStartDrag for mouse, where
 * OnDragStart makes the attempt. dragStartHandler decides whether dragging begins, and dropHandler
 * is told whether a drag ended in a drop or was canceled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragAndDropHelper
{
    /// <summary>
    /// Seconds a touch press must be held before a drag can start.
    /// </summary>
    private const float TOUCH_DEVICE_TIMER_DURATION = 0.3f;

    private readonly Func<Vector2, bool> dragStartHandler;
    private readonly DropHandler dropHandler;

    private float canStartDragAt;
    private Vector2 pressPosition;
    private bool pressedByTouch;

    private const bool FORCE_TOUCH_DEVICE = false;

    public enum States
    {
        Default,
        WaitForTimer,
        WaitForStartDrag,
        Dragging
    }

    public States State { get; private set; }

    public event Action<States> OnChangeState;

    public delegate void DropHandler(bool canceled);

    public DragAndDropHelper(Func<Vector2, bool> dragStartHandler, DropHandler dropHandler)
    {
        this.dragStartHandler = dragStartHandler;
        this.dropHandler = dropHandler;
    }

    public void OnPress(Vector2 pos, bool canStartDragInstantly = false)
    {
        ChangeState(States.WaitForTimer);

        // Touch is decided once, at press time, by whether any touch is active.
        pressedByTouch = IsCurrentPressByTouch();
        // Mouse presses and instant requests can start on the next Tick, while touch presses wait
        // 0.3 s: a touch at t = 5.0 becomes eligible at t = 5.3.
        if (canStartDragInstantly || !pressedByTouch)
        {
            canStartDragAt = Time.time;
        }
        else
        {
            canStartDragAt = Time.time + TOUCH_DEVICE_TIMER_DURATION;
        }

        pressPosition = pos;
    }

    public void OnPressUp()
    {
        // Only an active drag produces a drop; a press released while still waiting just returns
        // to Default.
        if(State == States.Dragging)
        {
            dropHandler?.Invoke(false);
        }

        ChangeState(States.Default);
    }

    public void OnFinishDrag(bool canceled)
    {
        // A finish that arrives outside Dragging is treated as a cancel even when not canceled,
        // and no handler runs.
        if (canceled || State != States.Dragging)
        {
            Cancel();
        }
        else
        {
            OnPressUp();
        }
    }

    public bool OnDragStart(Vector2 mouse)
    {
        if (State == States.WaitForStartDrag)
        {
            return TryStartDragAndUpdateState();
        }

        //State may be Dragging because OnBeginDrag will be launched for Drag & Drop item
        //And Drag & Drop item max layout depth more than current AssetListItem
        if (State == States.Dragging)
        {
            return true;
        }

        //it is possible state Waiting for start drag
        //but player already drags slightly and pointer become not empty
        ChangeState(States.Default);
        return false;
    }

    public void Cancel()
    {
        if (State == States.Dragging)
        {
            dropHandler?.Invoke(true);
        }

        ChangeState(States.Default);
    }

    public void Tick()
    {
        // Touch presses start dragging straight from the timer; mouse presses wait for
        // OnDragStart.
        if(State == States.WaitForTimer && canStartDragAt <= Time.time)
        {
            if (pressedByTouch)
            {
                TryStartDragAndUpdateState();
            }
            else
            {
                ChangeState(States.WaitForStartDrag);
            }
        }
    }

    private bool TryStartDragAndUpdateState()
    {
        // The handler receives the stored press position, and a null handler counts as a refusal
        // that resets the state to Default.
        var result = dragStartHandler?.Invoke(pressPosition) ?? false;
        if(result)
        {
            ChangeState(States.Dragging);
            return result;
        }

        ChangeState(States.Default);
        return result;
    }

    private void ChangeState(States state)
    {
        // Re-entering the current state raises no OnChangeState event.
        if(State != state)
        {
            State = state;
            OnChangeState?.Invoke(state);
        }
    }

    private static bool IsCurrentPressByTouch()
    {
        return Input.touchCount > 0;
    }
}
