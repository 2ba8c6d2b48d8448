/*
 * Decides what a held touch becomes. While the touch is held it checks for movement past the
 * threshold and for a long press. On release it reports either a drag or a static tap at the
 * original down position. Each event relies on the owner switching modes.
 */
using System;
using UnityEngine;

public class TouchDownMode : TouchClicks3D.IMode
{
    readonly float longPress;
    readonly float dragThresholdSqr;
    private bool dragDetected;
    private Vector2 touchDownPosUI;
    private float timeTouchStarted;

    public TouchDownMode(float longPress, float dragThresholdSqr)
    {
        this.longPress = longPress;
        this.dragThresholdSqr = dragThresholdSqr;
    }

    public event Action<Vector2> OnTouchUpStatic;
    public event Action OnTouchUpAfterDrag;
    public event Action<Vector2> OnLongPress;

    /// <summary>
    /// Ticks at once, so a touch already released on this frame is resolved right away.
    /// </summary>
    public void Activate(Vector2 posUI)
    {
        timeTouchStarted = Time.time;
        dragDetected = false;
        touchDownPosUI = posUI;
        Tick();
    }

    public void Close()
    {
    }

    public void Tick()
    {
        Vector2? posUI = TouchClicks3D.TouchPosUI();
        if (posUI.HasValue)
        {
            // Once a drag is seen it stays, so returning near the start point still ends as a
            // drag.
            if(!dragDetected)
            {
                dragDetected = MouseClicks3D.DetectDrag(touchDownPosUI, posUI.Value, dragThresholdSqr);
            }
            // Fires on every Tick after the delay unless the owner leaves this mode; TouchClicks3D
            // switches on the first one.
            if (!dragDetected && Time.time - timeTouchStarted > longPress)
            {
                OnLongPress?.Invoke(posUI.Value);
            }
        }
        else
        {
            if (dragDetected)
            {
                OnTouchUpAfterDrag?.Invoke();
            }
            else
            {
                // Reports where the touch began, not where it ended.
                OnTouchUpStatic?.Invoke(touchDownPosUI);
            }
        }
    }
}
