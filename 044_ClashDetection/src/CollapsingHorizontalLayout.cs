/*
 * Hides the trailing elements of a horizontal row that do not fit. When the holder's width
 * changes, or forceRefresh is ticked, Refresh adds up the min widths of the fixed elements. It
 * then adds each collapsable element's min width in ascending order. An element stays active only
 * while that running sum is below the holder width.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(LayoutElement))]
public class CollapsableElement : MonoBehaviour
{
    public GameObject element;

    public LayoutElement layoutElement;

    public int order;
}

[ExecuteInEditMode]
public class CollapsingHorizontalLayout : MonoBehaviour
{
    [SerializeField]
    List<CollapsableElement> collapsableElements = new List<CollapsableElement>();

    [SerializeField]
    List<LayoutElement> fixedElements = new List<LayoutElement>();

    [SerializeField]
    private RectTransform holder;

    private float lastWidth;

    [SerializeField]
    private bool forceRefresh;

    void Awake()
    {
        // The list is sorted only once here, so an order changed later has no effect on the walk.
        collapsableElements.Sort((x,y)=>x.order.CompareTo(y.order));
    }

    private void Update()
    {
        if (holder == null) return;

        if (forceRefresh || holder.rect.width != lastWidth)
        {
            // Refresh compares against lastWidth, so it must be stored before the call.
            lastWidth = holder.rect.width;
            forceRefresh = false;
            Refresh();
        }
    }

    void Refresh()
    {
        var count = collapsableElements.Count;
        if(count == 0) return;

        float width = 0f;

        foreach (LayoutElement l in fixedElements)
        {
            width += l.minWidth;
        }

        for (int i = 0; i < count; i++)
        {
            var l = collapsableElements[i];
            width += l.layoutElement.minWidth;

            // For example, with fixed widths totalling 100, collapsable widths 50 then 80, and a
            // 200-wide holder, the sums are 150 (shown) and then 230 (hidden).
            l.element.SetActive(width < lastWidth);
        }
    }
}
