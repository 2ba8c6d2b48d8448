/*
 * A generic single-choice dropdown: it turns a list of named items into toggle rows, keeps at most
 * one selected through a selection holder, and mirrors the selected name onto the expand button's
 * text. Refresh and Refresh2 rebuild the rows and size the drop area, and they differ only in how
 * they pick the initial selection. Selections made in code are silent. A user click raises
 * OnUserSelectedItem and folds the list. An optional filter view hides rows whose names fail the
 * filter, and a click outside the drop area folds it after a short delay.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using ui6;
using System;

public class OneSelectToggleList<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [SerializeField] ToggleButton expandButton = null;
    [SerializeField] ToggleButton expandButtonTextComponent = null;
    [SerializeField] iGUIToggleView prefab = null;
    [SerializeField] CustomHeightListBuilderIGUI listBuilder = null;
    [SerializeField] Area itemsArea = null;

    [Header("optional")]
    [SerializeField] SimpleFilterViewImpl objectsFilterView;

    [SerializeField] bool disableUi5ClicksOnExpand = false;

    /// <summary>
    /// Evented so that, when disableUi5ClicksOnExpand is set, a visibility observer can follow the
    /// expanded state.
    /// </summary>
    EventedProperty<bool> expandedProp = new EventedProperty<bool>(false);

    public event Action OnUserSelectedItem;

    List<ToggleViewModel<DATA>> presenters = new List<ToggleViewModel<DATA>>();

    bool dropDirectioIsDown = true;

    ToggleHolder<ToggleViewModel<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel<DATA>>();

    FilterImpl<ToggleViewModel<DATA>> filter = new FilterImpl<ToggleViewModel<DATA>>();

    /// <summary>
    /// When true, clicking the already selected item still raises OnUserSelectedItem.
    /// </summary>
    public bool NotifyEvenWhenSameItemIsSelected = false;

    public bool Expanded
    {
        get
        {
            return expandedProp.Value;
        }
        set
        {
            // Skips redundant work and keeps the list builder, the drop area and the button state
            // in step only on real changes.
            if (expandedProp.Value == value)
                return;
            expandedProp.Value = value;
            listBuilder.IsActive = value;
            itemsArea.setEnabled(value);

            if (expandButton != null)
                expandButton.CurrentState = expandedProp.Value ? 1 : 0;
        }
    }

    public bool Interactable
    {
        set
        {
            if (expandButton != null)
                expandButton.Interactable = value;
        }
    }

    public iGUIElement GestureBlockerElement
    {
        get
        {
            return itemsArea;
        }
    }

    public DATA SelectedItem
    {
        get
        {
            if (selectionHolder.current != null)
                return selectionHolder.current.data;
            // The class constraint on DATA makes this null when nothing is selected.
            return default;
        }
    }

    protected virtual void Awake()
    {
        itemsArea.clickCallback += () => { };
        itemsArea.OnExternalClick += () => { StartCoroutine(FoldWithDelay()); };
        if (expandButton != null)
            expandButton.clickCallback += () => { Expanded = !Expanded; };

        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel<DATA>>(presenters));
        prefab.CreatePool(1);

        if (objectsFilterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest<ToggleViewModel<DATA>>(objectsFilterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }

        if (disableUi5ClicksOnExpand)
            IGUIMsg_VisibilityObserver.RegisterS(expandedProp);
    }

    public void Clear()
    {
        if (objectsFilterView != null)
            objectsFilterView.Clear();
        // Releases the builder's views before the presenters they show are dropped, then resets
        // the selection silently so no event fires during a rebuild.
        listBuilder.Release();
        presenters.Clear();
        SelectItem(null, true);
        listBuilder.SetDirty();
    }

    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex, bool dropDirectioIsDown)
    {
        this.dropDirectioIsDown = dropDirectioIsDown;
        Clear();
        // Every row uses the prefab's height, which RefreshScroll depends on for its same-height
        // calculation.
        presenters.AddRange(elements.ConvertAll(d => new ToggleViewModel<DATA>(d, prefab, prefab.height)));

        RefreshScroll(elements.Count, maxVisibleElements);

        if (presenters.Count > 0)
        {
            var itemToSelectIndex = 0;
            // An out-of-range default falls back to the first item: with 5 items, an index of 7
            // selects index 0.
            if (defaultSelectIndex >= 0 && defaultSelectIndex < presenters.Count)
            {
                itemToSelectIndex = defaultSelectIndex;
            }
            SelectItem(presenters[itemToSelectIndex], true);
            foreach (var item in presenters)
                item.OnClick += () => { Item_OnClick(item); };
        }
        else
        {
            SelectItem(null, true);
        }
        listBuilder.SetDirty();
    }

    public void Refresh2(List<DATA> elements, int maxVisibleElements, int? indexToSelect, bool dropDirectioIsDown)
    {
        this.dropDirectioIsDown = dropDirectioIsDown;
        Clear();
        presenters.AddRange(elements.ConvertAll(d => new ToggleViewModel<DATA>(d, prefab, prefab.height)));

        RefreshScroll(elements.Count, maxVisibleElements);

        if (presenters.Count > 0)
        {
            // Unlike Refresh, a missing or out-of-range index leaves nothing selected: with 5
            // items, an index of 7 selects none.
            if (indexToSelect.HasValue && indexToSelect >= 0 && indexToSelect < presenters.Count)
            {
                SelectItem(presenters[indexToSelect.Value], true);
            }
            else
            {
                SelectItem(null, true);
            }
            foreach (var item in presenters)
                item.OnClick += () => { Item_OnClick(item); };
        }
        else
        {
            SelectItem(null, true);
        }
        listBuilder.SetDirty();
    }

    void Item_OnClick(ToggleViewModel<DATA> model)
    {
        // Not silent, so this user action raises the event before the list folds.
        SelectItem(model, false);
        Expanded = false;
    }

    void SelectItem(ToggleViewModel<DATA> item, bool silent)
    {
        // The holder reports whether the selection changed, and the button title is rewritten only
        // when it did.
        bool changed = selectionHolder.Set(item);

        if (changed && expandButtonTextComponent != null)
        {
            if (SelectedItem != null)
                expandButtonTextComponent.Title = SelectedItem.nameStr;
            else
                expandButtonTextComponent.Title = string.Empty;
        }

        if (changed || NotifyEvenWhenSameItemIsSelected)
        {
            if (!silent)
                OnUserSelectedItem?.Invoke();
        }
    }

    void HandleFilterValueChanged()
    {
        // Rows are flagged rather than removed, so clearing the filter brings them back without
        // rebuilding.
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }

    void RefreshScroll(int itemsCount, int maxElements)
    {
        var height = listBuilder.GetHeightForXElementsSameHeight(itemsCount, prefab.height);
        var max = listBuilder.GetHeightForXElementsSameHeight(maxElements, prefab.height);
        // The area fits the items up to the cap: 3 items with a cap of 5 take the height of 3, and
        // 8 items take the height of 5.
        var realHeight = Mathf.Min(height, max);
        itemsArea.setHeight(realHeight);
        if (!dropDirectioIsDown)
        {
            // For an upward drop, the area is shifted above its anchor by its own height.
            itemsArea.setY(-realHeight);
        }
    }

    IEnumerator FoldWithDelay()
    {
        // Folding waits 0.1 s instead of happening at once.
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }
}
