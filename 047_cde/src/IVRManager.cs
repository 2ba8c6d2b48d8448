// Written from its callers: the VR manager as the shared code reaches it (VRManagerShared.Instance).
using UnityEngine;

public interface IVRManager
{
    BaseVRControllersInput Controllers { get; }
    Camera GetUI5Camera();
    void HandleScreenshot(bool finishedScreenshot);
    Ray RayCast();
    bool RectangleContainsScreenPoint(RectTransform rtr, Vector2 screenPoint);
    bool ScreenPointToLocalPointInRectangle(RectTransform rtr, Vector2 screenPoint, out Vector2 localPoint);
    bool VRForced { get; }
    Vector2Int mouseOffset { get; }
}
