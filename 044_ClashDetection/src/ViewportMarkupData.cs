/*
 * Rectangle markup with a given center and size, passed to the base as RECT with both extra
 * arguments zero; it is never a text element, so text-extent refreshes do nothing.
 */
using markup;
using UnityEngine;

public class ViewportMarkupData : RectMarkupData
{
    public ViewportMarkupData(Vector2 center, Vector2 size) 
        : base(eRectType.RECT, center, size, 0, 0)
    {
    }

    public override bool IsTextElement()
    {
        return false;
    }

    public override void RefreshWithTextExtents(float tWidth, float tHeight)
    {
        // do nothing
    }
}
