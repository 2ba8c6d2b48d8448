// Written from its callers: a ScrollRect that reports the user touching it (act) and every move of its content (upd),
// so linked scroll views can follow whichever one the user drives (like MyScrollbar.touch).
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MyScroll : ScrollRect
{
    public Action act = () => { };
    public Action upd = () => { };

    public override void OnBeginDrag(PointerEventData eventData)
    {
        base.OnBeginDrag(eventData);
        act();
    }

    public override void OnScroll(PointerEventData data)
    {
        act();
        base.OnScroll(data);
    }

    protected override void SetNormalizedPosition(float value, int axis)
    {
        base.SetNormalizedPosition(value, axis);
        upd();
    }

    protected override void SetContentAnchoredPosition(Vector2 position)
    {
        base.SetContentAnchoredPosition(position);
        upd();
    }
}
