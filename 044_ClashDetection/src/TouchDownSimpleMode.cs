/*
 * Waits for the touch to end and raises OnTouchUp. Activate checks at once, so a touch that has
 * already ended fires immediately.
 */
using System;
using UnityEngine;

public class TouchDownSimpleMode : TouchClicks3D.IMode
{
    public event Action OnTouchUp;

    public void Activate()
    {
        Tick();
    }

    public void Close()
    {
    }

    public void Tick()
    {
        if(!TouchClicks3D.TouchPosUI().HasValue)
        {
            OnTouchUp?.Invoke();
        }
    }
}
