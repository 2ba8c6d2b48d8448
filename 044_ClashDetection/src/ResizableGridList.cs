/*
 * Lays out a list of view models as fixed-height rows spread over pooled panels inside a scroll
 * view. Each panel holds as many rows as fit in the viewport height. LinkList shares the caller's
 * list and SetDirty flags a rebuild. Update performs at most one rebuild per frame while active,
 * and also rebuilds when the viewport size changes. Filtered elements release their views and
 * unused trailing panels go back to the pool.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class ResizableGridList<M, V> : ReusableItemControllerBase<M>
    where M : IViewModel5<V>
    where V : Component, IView5
{
    [SerializeField] protected ScrollRect scrollView;
    RectTransform content;
    [SerializeField] protected V itemPrefab;
    [SerializeField] protected RectTransform panelPrefab;
    [SerializeField] protected int itemsStartingPool = 10;
    [SerializeField] protected int panelsStartingPool = 4;
    [SerializeField] protected float updateInterval = 0.2f;
    [SerializeField] protected float elemHeight = 48;
    [SerializeField] bool listIsDirty;
    protected List<RectTransform> panels = new();
    protected List<M> elements = new();
    Vector2 lastViewportSize = Vector2.one;
    protected virtual void Start()
    {
        content = scrollView.content;
        itemPrefab.gameObject.CreatePool(itemsStartingPool);
        panelPrefab.gameObject.CreatePool(panelsStartingPool);
    }
    /// <summary>
    /// Rows have a fixed height, so 3 elements at 48 need 144 units.
    /// </summary>
    public float GetHeightForXElements(int elements)
    {
        return elements * elemHeight;
    }
    [System.NonSerialized]
    bool isEnabled;
    public override bool IsActive
    {
        get => isEnabled; set
        {
            // Enabling marks the list dirty, so it is laid out on the next Update even though
            // nothing changed while it was inactive.
            isEnabled = value;
            if (isEnabled)
            {
                SetDirty();
            }
        }
    }

    public override void LinkList(List<M> pElems)
    {
        // Keeps the caller's list by reference, so later changes to it appear after SetDirty.
        this.elements = pElems;
        SetDirty();
    }

    public override void SetDirty()
    {
        listIsDirty = true;
    }

    /// <summary>
    /// Releases element views and recycles panels but keeps the element list itself.
    /// </summary>
    public override void Release()
    {
        foreach (var elem in elements)
        {
            elem.Release();
        }
        foreach (var panel in panels)
        {
            panel.Recycle(true);
        }
        panels.Clear();
    }

    public void SetHorisontalToZero()
    {
        scrollView.horizontalNormalizedPosition = 0;
    }
    protected virtual void Update()
    {
        if (!isEnabled)
        {
            return;
        }
        var viewSize = scrollView.viewport.rect.size;
        if (!MarkupHelper.Math2d.ApproximatelySame(lastViewportSize, viewSize))
        {
            listIsDirty = true;
            lastViewportSize = viewSize;
        }
        var horisontalscroll = scrollView.horizontalNormalizedPosition;
        // Pulls overscroll past either end back into the 0 to 1 range.
        if (horisontalscroll < 0 || horisontalscroll > 1)
        {
            scrollView.horizontalNormalizedPosition = Mathf.Clamp01(horisontalscroll);
        }
        if (listIsDirty)
        {
            RefreshElementsVisibility();
            listIsDirty = false;
        }
    }

    void RefreshElementsVisibility()
    {
        // A 500-unit viewport with 48-unit rows gives 10 rows per panel, so 25 visible elements
        // fill panels 0, 1 and 2 with 10, 10 and 5.
        int maxElemPerPanel = Mathf.FloorToInt(scrollView.viewport.rect.height / elemHeight);
        int placedElemInPanel = 0;
        int panelIndx = 0;
        RectTransform panel = GetPanel(0);
        foreach (var elem in elements)
        {

            if (elem.isFiltered)
            {
                elem.Release();
                continue;
            }
            if (placedElemInPanel == maxElemPerPanel)
            {
                panelIndx++;
                placedElemInPanel = 0;
                panel = GetPanel(panelIndx);
            }
            // Keeps panel order in the hierarchy matching panel index.
            panel.SetSiblingIndex(panelIndx);
            elem.checkForReparent = true;
            elem.Repaint(itemPrefab, panel, placedElemInPanel);
            placedElemInPanel++;
        }
        // Recycles panels after the last used one; panel 0 is always kept, even when every element
        // is filtered.
        for (int i = panels.Count - 1; i >= panelIndx + 1; i--)
        {
            panels[i].Recycle(true);
            panels.RemoveAt(i);
        }
    }
    RectTransform GetPanel(int indx)
    {
        // Spawns pooled panels until the index exists.
        while (indx >= panels.Count)
        {
            var panel = panelPrefab.Spawn();
            panel.SetParent(content, false);
            panels.Add(panel);
        }
        return panels[indx];
    }
}
