/*
 * Shows a filterable, scrollable list of named items in which at most one item is selected at a
 * time. Refresh rebuilds the item models from a data list and marks the ones the current filter
 * hides. It then selects the entry whose Id matches the requested one and asks the list builder to
 * redraw. Clicking an item selects it and reports its data through OnElementPicked. Select alone
 * keeps the single selected model in step with the items' selected flags.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;

public sealed class FilteredScrollPicker : FilteredScroll<PickerListBuilder, UniqueSelectableModel, SelectableView>
{
    public System.Action<IUniqueData> OnElementPicked;

    UniqueSelectableModel selected { get; set; }

    #region overrides

    public override void Init()
    {
        ConnectRequest(new SearchRequest(filterInput));

        base.Init();
    }

    #endregion 

    #region actions

    public void Refresh(List<IUniqueData> list, IUniqueData toSelect, bool focusOnSelected = true)
    {
        ResetModel();

        // create actual data
        for (int i = 0; i < list.Count; ++i)
        {
            var newitem = new UniqueSelectableModel(list[i]);
            // Each model gets its own closure, so the handler receives the exact item that was
            // pressed.
            newitem.Click += () => HandleClick(newitem);
            newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);
        }

        // select item
        UniqueSelectableModel toselect = null;
        if (toSelect != null)
        {
            // Matches by Id, not by reference, so any object with the same Id selects the item.
            // The first match wins, and no match leaves nothing selected.
            toselect = items.Find(it => it.data.Id == toSelect.Id);
        }
        Select(toselect);

        listBuilder.SetDirty();

        if (focusOnSelected && toselect != null)
            listBuilder.FocusOnElement(toselect);
    }

    public void ResetModel()
    {
        selected = null;

        items.ForEach(it => it.Release());
        items.Clear();

        filterInput.Clear();
        listBuilder.SetTopOffsetNow(0);
    }

    #endregion

    #region private

    private void HandleClick(UniqueSelectableModel model)
    {
        Select(model);
        OnElementPicked.Invoke(model.data);
    }
    
    void Select(UniqueSelectableModel model)
    {
        // Selecting the current item again does nothing, and passing null only deselects.
        if (model == selected) return;

        selected?.ToggleSelected(false);
        selected = model;
        selected?.ToggleSelected(true);
    }

    #endregion

    #region SearchRequest

    class SearchRequest : SearchRequest5<UniqueSelectableModel>
    {
        public override bool MatchFilter(UniqueSelectableModel item)
        {
            // An empty search shows every item; otherwise the item's name must match the wildcard
            // pattern.
            if (StringRequest == string.Empty) return true;
            if (wildcardRegex.IsMatch(item.data.nameStr)) return true;
            return false;
        }

        public SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
        {
        }
    }

    #endregion    
}
