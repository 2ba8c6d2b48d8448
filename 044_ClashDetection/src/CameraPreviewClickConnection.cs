/*
 * Implements the 3D click-handler interface with every handler left empty and both tooltip and
 * teleport refused, so 3D clicks and VR rays routed to it do nothing.
 */
using UnityEngine;

public class CameraPreviewClickConnection : IClicks3DConnection
{
    public bool Allows3DTooltip()
    {
        return false;
    }

    public bool AllowsTeleport()
    {
        return false;
    }

    public void HandleClick(Vector2 positionUI)
    {
    }

    public void HandleSecondClick(Vector2 positionUI)
    {
    }

    public void HandleContextMenu(Vector2 positionUI)
    {
    }

    public void HandleClickVR(Ray ray)
    {
    }

    public void HandleSecondClickVR(Ray ray)
    {
    }

    public void HandleHoverVR(Ray ray)
    {
    }
}
