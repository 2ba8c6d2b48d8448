/*
 * Sheet view that joins gesture and zoom-button handling with visibility, clearing, margins, wheel
 * mode and focusing on a point or a rectangle.
 */
using UnityEngine;

public interface IBasicSheetView : IGestureHandler2, IZoomButtonsHandler
{
    bool Visible { get; set; }

    void Clear();

    void FocusOnPosition(Vector2 pos, float points);

    void SetMargins(RectOffset margins);

    RectOffset GetMargins();

    void FocusOnRect(Rect rect, float zoomKoeff);

    void SetWheelIsZoom(bool wheelIsZoom);
}
