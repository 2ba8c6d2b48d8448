/*
 * A single-selection list of named items, shown through a pooled toggle prefab inside a
 * height-limited scroll area. Refresh clears the list, wraps each element in a view model, sizes
 * the scroll area, wires each model's click to selection and silently selects a default index.
 * Every selection change goes through SelectItem, which asks the subclass to redraw its button
 * text and raises OnUserSelectedItem only for non-silent changes. When a filter view is assigned,
 * filter changes mark presenters as filtered and dirty the list builder so it redraws.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using ui6;

public abstract class OneSelectToggleList5<DATA> : MonoBehaviour where DATA : class, IGotName
{
    [Header("Base")]
    [SerializeField]
    protected CustomHeightListBuilder5 listBuilder;
    [SerializeField]
    private TextToggleView5 itemPrefab;
    [SerializeField]
    private RectTransform itemsContainer;

    [SerializeField]
    private LayoutElement scrollRectLayout;
    
    [Header("Optional")]
    [SerializeField]
    private SimpleFilterViewImpl5 filterView;  //optional

    /// <summary>
    /// The list builder receives this exact instance in Awake, so Clear and Refresh must change it
    /// in place and never replace it.
    /// </summary>
    private readonly List<ToggleViewModel5<DATA>> presenters = new List<ToggleViewModel5<DATA>>();
    private readonly ToggleHolder<ToggleViewModel5<DATA>> selectionHolder = new ToggleHolder<ToggleViewModel5<DATA>>();

    private readonly FilterImpl<ToggleViewModel5<DATA>> filter = new FilterImpl<ToggleViewModel5<DATA>>();

    /// <summary>
    /// Null when nothing is selected, so callers and GetButtonText must check for null.
    /// </summary>
    public DATA SelectedItem => selectionHolder.current == null ? null : selectionHolder.current.data;

    public event Action OnUserSelectedItem;

    private string defaultBtnText;
    private bool defaultBtnTextLocalizable;

    protected virtual void Awake()
    {
        // Hands the shared presenters list to the builder, which reads it on each redraw.
        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel5<DATA>>(presenters));
        itemPrefab.CreatePool();

        if (filterView != null)
        {
            // Subscribed only when a filter view exists; without one, isFiltered is never changed
            // here.
            filter.ConnectRequest(new StringFilterRequest5<ToggleViewModel5<DATA>>(filterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }
    }

    private void Start()
    {
        Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshButtonText;
    }

    public void Clear()
    {
        if (filterView != null)
            filterView.Clear();
        listBuilder.Release();
        presenters.Clear();
        // Resetting silently clears the selection without raising OnUserSelectedItem, and the
        // button text falls back to the default when a selection existed.
        SelectItem(null, true);
        listBuilder.SetDirty();
    }

    public void Refresh(List<DATA> elements, int maxVisibleElements, int defaultSelectIndex)
    {
        Clear();

        presenters.AddRange(elements.ConvertAll(
            d => {
                return new ToggleViewModel5<DATA>(d, itemPrefab, itemPrefab.height);
            })
        );

        RefreshScroll(elements.Count, maxVisibleElements);

        foreach (var model in presenters)
        {
            // A foreach variable is a fresh variable on each pass in current C#, so each handler
            // captures its own model.
            model.OnClick += () => Item_OnClick(model);
        }

        // Any index outside 0..Count-1, for example -1, leaves the list with no selection.
        SelectByIndex(defaultSelectIndex, true);

        listBuilder.SetDirty();
    }

    protected void SelectByIndex(int index, bool silent)
    {
        if (index >= 0 && index < presenters.Count)
        {
            SelectItem(presenters[index], silent);
            return;
        }
        SelectItem(null, silent);
    }

    protected virtual void Item_OnClick(ToggleViewModel5<DATA> model)
    {
        SelectItem(model, false);
    }

    private void SelectItem(ToggleViewModel5<DATA> item, bool silent)
    {
        // The button text refresh and the event happen only when the holder's Set returns true, so
        // re-selecting the current item does neither.
        if (selectionHolder.Set(item))
        {
            RefreshButtonText();
            if (!silent && OnUserSelectedItem != null)
                OnUserSelectedItem();
        }
    }

    //Refresh
    private void HandleFilterValueChanged()
    {
        // isFiltered is the inverse of PassFilter, so items that pass the filter are the ones left
        // unflagged.
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }

    private void RefreshScroll(int itemsCount, int maxElements)
    {
        float totalHeight = listBuilder.GetHeightForXElementsSameHeight(itemsCount, itemPrefab.height);
        float maxHeight = listBuilder.GetHeightForXElementsSameHeight(maxElements, itemPrefab.height);
        // Shows every item up to the cap; for example 10 items with maxVisibleElements 5 give the
        // height of 5 rows, while 3 items give the height of 3.
        float scrollHeight = Mathf.Min(totalHeight, maxHeight);
        scrollRectLayout.minHeight = scrollHeight;
    }

    //UI
    protected abstract void RefreshButtonText();

    //Localization
    public void SetDefaultButtonText(string textOrLocalizationKey, bool localizable)
    {
        defaultBtnText = textOrLocalizationKey;
        defaultBtnTextLocalizable = localizable;
        RefreshButtonText();
    }
    protected string GetButtonText()
    {
        // A selected item's name takes priority over the default text.
        if (SelectedItem != null)
            return SelectedItem.nameStr;
        return GetDefaultButtonText();
    }
    private string GetDefaultButtonText()
    {
        // A null or empty default gives an empty string without any localization lookup.
        if (string.IsNullOrEmpty(defaultBtnText))
            return string.Empty;
        if (defaultBtnTextLocalizable)
            return aux.UserText.GetLocalizedString(defaultBtnText);
        return defaultBtnText;
    }
}
