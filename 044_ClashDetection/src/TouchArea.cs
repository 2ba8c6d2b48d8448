/*
 * Decides whether a screen position falls inside a configured touch area. The rectangle is rebuilt
 * on every Contains call from three inputs: the native screen size minus the margins set through
 * SetAbsoluteAreaMargins, the serialized border, and the configured part. The part is left, right
 * or all, and left and right are swapped when the left-handed setting is on. The margins then
 * shift the result back into full-screen coordinates.
 */
using System;
using UnityEngine;
using aux;

public class TouchArea : MonoBehaviour
{
    public enum ETouchControlledPart
    {
        eLeft,
        eRight,
        eAll,
    }

    /// <summary>
    /// Side as configured; GetRect mirrors eLeft and eRight for left-handed users, while eAll is
    /// unchanged.
    /// </summary>
    [SerializeField] ETouchControlledPart originalTouchPart;
    /// <summary>
    /// Each component is a fraction of the area when at most 1, or absolute pixels when above 1; an
    /// x or y of exactly 1 anchors the rect to the far edge instead.
    /// </summary>
    [SerializeField] Rect border;

    [NonSerialized] RectOffsetStruct absoluteMargins;

    Rect touchControlledRect;

    public void SetAbsoluteAreaMargins(RectOffsetStruct absoluteMargins)
    {
        this.absoluteMargins = absoluteMargins;
    }

    // request if touch is in area
    public bool Contains(Vector3 pos)
    {
        return TouchControlledRect.Contains(pos);
    }

    Rect TouchControlledRect
    {
        get
        {
            // The int cast drops any fractional part of the remaining area.
            var width = (int)(UnityHelpersShared.NativeScreenWidth - absoluteMargins.left - absoluteMargins.right);
            var height = (int)(UnityHelpersShared.NativeScreenHeight - absoluteMargins.top - absoluteMargins.bottom);

            touchControlledRect = GetRect(width, height);
            touchControlledRect.x += absoluteMargins.left;
            // The bottom margin is added to y because the rect uses non-inverted coordinates, with
            // y growing upward from the bottom edge.
            touchControlledRect.y += absoluteMargins.bottom;
            return touchControlledRect;
        }
    }

    // returned rect is in non inverted coordinates
    Rect GetRect(int areaWidth, int areaHeight)
    {
        var result = new Rect();
        result.width = GetAbsoluteValue(border.width, areaWidth);
        result.height = GetAbsoluteValue(border.height, areaHeight); ;

        ETouchControlledPart originalTouchPartWithReflectionIfNeeded;
        if (Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
        {
            if (originalTouchPart == ETouchControlledPart.eLeft)
            {
                originalTouchPartWithReflectionIfNeeded = ETouchControlledPart.eRight; //  ignoring  the border.x 
            }
            else if (originalTouchPart == ETouchControlledPart.eRight)
            {
                originalTouchPartWithReflectionIfNeeded = ETouchControlledPart.eLeft;
            }
            else
            {
                originalTouchPartWithReflectionIfNeeded = ETouchControlledPart.eAll;
            }
        }
        else
        {
            originalTouchPartWithReflectionIfNeeded = originalTouchPart;
        }

        if (originalTouchPartWithReflectionIfNeeded == ETouchControlledPart.eLeft
            || originalTouchPartWithReflectionIfNeeded == ETouchControlledPart.eAll)
        {
            // left half or whole screen
            if (Mathf.Approximately(border.x, 1.0f))
            {
                // Right-aligns: with areaWidth 1000 and border.width 0.5, width is 500 and x is
                // 500.
                result.x = areaWidth - result.width;
            }
            else
            {
                result.x = GetAbsoluteValue(border.x, areaWidth);
            }
        }
        else
        {
            // right half only
            result.x = areaWidth - result.width;
        }

        if (Mathf.Approximately(border.y, 1.0f))
        {
            result.y = areaHeight - result.height;
        }
        else
        {
            result.y = GetAbsoluteValue(border.y, areaHeight);
        }

        return result;
    }

    // if value is treated as absolute, it is returned as is
    float GetAbsoluteValue(float presentOfAbsolute, float relativeTo)
    {
        // A value of 0.5 over 800 gives 400, and 1.5 is kept as 1.5 pixels; exactly 1.0 counts as
        // relative and spans the whole area.
        if (presentOfAbsolute > 1.0f)
        {
            return presentOfAbsolute; // is absolute
        }
        else
        {
            return presentOfAbsolute * relativeTo; // is relative
        }
    }
}
