/*
 * Default connection: tooltips and teleport are always allowed, primary clicks (screen and VR) go
 * to Clicks3DHelper for selection, and second clicks and context-menu requests become events; both
 * second-click variants raise the same parameterless OnSecondClick, dropping the position or ray.
 */
using System;
using UnityEngine;

public class Clicks3DConnectionDefault :  IClicks3DConnection
{
    public event Action OnSecondClick;
    public event Action<Vector2> OnContextMenu;
    
    public bool Allows3DTooltip()
    {
        return true;
    }

    public bool AllowsTeleport()
    {
        return true;
    }

    public void HandleClick(Vector2 positionUI)
    {
        Clicks3DHelper.Click(positionUI);
    }

    public void HandleSecondClick(Vector2 positionUI)
    {
        OnSecondClick?.Invoke();
    }

    public void HandleContextMenu(Vector2 positionUI)
    {
        OnContextMenu?.Invoke(positionUI);
    }

    public void HandleClickVR(Ray ray)
    {
        Clicks3DHelper.ClickVR(ray);
    }

    public void HandleHoverVR(Ray ray)
    {
        Clicks3DHelper.HoverVR(ray);
    }

    public void HandleSecondClickVR(Ray ray)
    {
        OnSecondClick?.Invoke();
    }
}
