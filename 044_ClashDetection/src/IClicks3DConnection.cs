/*
 * Contract for a 3D click target, with first-click, second-click, context-menu and VR ray
 * handlers, and queries for whether tooltips and teleport are allowed.
 */
using UnityEngine;

public interface IClicks3DConnection
{
    bool Allows3DTooltip();
    bool AllowsTeleport();
    void HandleClick(Vector2 positionUI);
    void HandleSecondClick(Vector2 positionUI);
    void HandleContextMenu(Vector2 positionUI);
    void HandleClickVR(Ray ray);
    void HandleSecondClickVR(Ray ray);
    void HandleHoverVR(Ray ray);
}
