/*
 * Applies the layout value as this RectTransform's lower edge offset (offsetMin.y), seeding the
 * value from the current offsetMin.y in Awake.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
internal sealed class ui5RestingOnTheBottomPanelElement : LayoutChangable
{
    RectTransform holder;
    void Awake()
    {
        holder = GetComponent<RectTransform>();
        _value = (int)holder.offsetMin.y;
    }

    protected override void UpdateLayout()
    {
        Vector2 tmp = holder.offsetMin;
        tmp.y = Value;
        holder.offsetMin = tmp;
    }
}
