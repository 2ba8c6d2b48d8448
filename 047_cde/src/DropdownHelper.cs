// Written from its callers (DropdownOpener and the dropdowns): screen-space rect helpers for placing a dropdown
// in the free area next to its button. World/screen space is y-up; a PositioningSide names the direction the
// dropdown extends from its open point (TOP_RIGHT: the point is the dropdown's bottom-left corner).
using UnityEngine;

public static class DropdownHelper
{
    public enum Side
    {
        TOP,
        BOTTOM,
        LEFT,
        RIGHT,
        TOP_LEFT,
        TOP_RIGHT,
        BOTTOM_LEFT,
        BOTTOM_RIGHT,
    }

    public enum PositioningSide
    {
        None,
        TOP,
        BOTTOM,
        TOP_LEFT,
        TOP_RIGHT,
        BOTTOM_LEFT,
        BOTTOM_RIGHT,
        FreeSpaceOnTop,
        FreeSpaceOnBottom,
    }

    public static bool IsBottom(this PositioningSide side) =>
        side == PositioningSide.BOTTOM || side == PositioningSide.BOTTOM_LEFT || side == PositioningSide.BOTTOM_RIGHT ||
        side == PositioningSide.FreeSpaceOnBottom;

    public static int Float2Int(float value) => Mathf.RoundToInt(value);

    /// <summary>The cursor shift VRManager applies to a dropdown opened at the mouse (none outside VR).</summary>
    public static Vector2Int mouseOffset => VRManagerShared.Instance.mouseOffset;

    /// <summary>The mouse position on screen as an empty rect, the point a context dropdown opens from.</summary>
    public static RectInt GetMousePositionRect() =>
        new RectInt(Float2Int(Input.mousePosition.x), Float2Int(Input.mousePosition.y), 0, 0);

    public static RectInt GetScreenSafeArea()
    {
        Rect safe = Screen.safeArea;
        return new RectInt(Float2Int(safe.x), Float2Int(safe.y), Float2Int(safe.width), Float2Int(safe.height));
    }

    /// <summary>The safe area's rect on screen, or the screen's safe area when none is given.</summary>
    public static RectInt GetSafeAreaRect(RectTransform safeArea) =>
        safeArea != null ? RectToWorldPositionRectInt(safeArea) : GetScreenSafeArea();

    public static RectInt RectToWorldPositionRectInt(RectTransform rt)
    {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        Vector3 min = corners[0];
        Vector3 max = corners[0];
        for (int i = 1; i < 4; i++)
        {
            min = Vector3.Min(min, corners[i]);
            max = Vector3.Max(max, corners[i]);
        }
        return new RectInt(Float2Int(min.x), Float2Int(min.y), Float2Int(max.x - min.x), Float2Int(max.y - min.y));
    }

    /// <summary>The part of the safe region that lies on the given side of the point (empty when the point is past it).</summary>
    public static RectInt GetFreeArea(Vector2Int point, RectInt safeRegion, Side side)
    {
        int left = safeRegion.xMin, right = safeRegion.xMax, bottom = safeRegion.yMin, top = safeRegion.yMax;
        int x = Mathf.Clamp(point.x, left, right);
        int y = Mathf.Clamp(point.y, bottom, top);
        switch (side)
        {
            case Side.TOP: return new RectInt(left, y, right - left, top - y);
            case Side.BOTTOM: return new RectInt(left, bottom, right - left, y - bottom);
            case Side.LEFT: return new RectInt(left, bottom, x - left, top - bottom);
            case Side.RIGHT: return new RectInt(x, bottom, right - x, top - bottom);
            case Side.TOP_LEFT: return new RectInt(left, y, x - left, top - y);
            case Side.TOP_RIGHT: return new RectInt(x, y, right - x, top - y);
            case Side.BOTTOM_LEFT: return new RectInt(left, bottom, x - left, y - bottom);
            default: return new RectInt(x, bottom, right - x, y - bottom);
        }
    }

    /// <summary>Moves the dropdown so it extends from the point in the given direction.</summary>
    public static void Position(RectTransform dropdownRT, RectInt dropdownRect, Vector2Int point, PositioningSide side)
    {
        int w = dropdownRect.width, h = dropdownRect.height;
        Vector2Int min;
        switch (side)
        {
            case PositioningSide.TOP_RIGHT: min = point; break;
            case PositioningSide.TOP_LEFT: min = new Vector2Int(point.x - w, point.y); break;
            case PositioningSide.BOTTOM_RIGHT: min = new Vector2Int(point.x, point.y - h); break;
            case PositioningSide.BOTTOM_LEFT: min = new Vector2Int(point.x - w, point.y - h); break;
            case PositioningSide.TOP:
            case PositioningSide.FreeSpaceOnTop: min = new Vector2Int(point.x - w / 2, point.y); break;
            default: min = new Vector2Int(point.x - w / 2, point.y - h); break;
        }
        RectInt current = RectToWorldPositionRectInt(dropdownRT);
        dropdownRT.position += new Vector3(min.x - current.x, min.y - current.y, 0f);
    }
}
