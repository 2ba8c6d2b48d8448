/*
 * Applies the layout value as this RectTransform's height, seeding the value from the current
 * sizeDelta.y in Awake.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
internal sealed class ui5BottomToolBar : LayoutChangable
{
    RectTransform holder;

    void Awake()
    {
        holder = GetComponent<RectTransform>();
        _value = (int)holder.sizeDelta.y;
    }

    protected override void UpdateLayout()
    {
        Vector2 tmp = holder.sizeDelta;
        tmp.y = Value;
        holder.sizeDelta = tmp;
    }
}
