/*
 * Runs a multi-select toggle list over named data items. Refresh builds one ToggleViewModel5 per
 * item into the presenters list, which Awake linked to the list builder. A click flips one item,
 * or with Shift toggles a range from the last clicked item. An optional filter view hides
 * presenters whose name fails the filter. The OK button raises OnSelectionDone, and callers then
 * read GetSelectedItems. Awake has to run before Refresh because it links the list and creates the
 * item pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ui6;

public class MultiSelectToggleList5<DATA> : MonoBehaviour where DATA : class, IGotName
{
    public event Action OnSelectionDone;

    [Header("Base")]
    [SerializeField] protected CustomHeightListBuilder5 listBuilder;
    [SerializeField] protected Button okBtn;
    [SerializeField] private TextToggleView5 itemPrefab;

    [Header("Optional")]
    [SerializeField] private SimpleFilterViewImpl5 filterView;

    private readonly List<ToggleViewModel5<DATA>> presenters = new List<ToggleViewModel5<DATA>>();
    private readonly FilterImpl<ToggleViewModel5<DATA>> filter = new FilterImpl<ToggleViewModel5<DATA>>();

    private ToggleViewModel5<DATA> lastClickedPresenter;

    protected virtual void Awake()
    {
        okBtn.onClick.AddListener(HandleOkBtnClick);

        // The holder wraps this same readonly list, so later AddRange and Clear calls on it are
        // exactly what the builder shows.
        listBuilder.LinkList(new ElementsHolderCustom<ToggleViewModel5<DATA>>(presenters));
        ObjectPoolExtensions.CreatePool(itemPrefab, 1);

        if (filterView != null)
        {
            filter.ConnectRequest(new StringFilterRequest5<ToggleViewModel5<DATA>>(filterView));
            filter.OnFilterChanged += HandleFilterValueChanged;
        }
    }

    public void Refresh(List<DATA> elements)
    {
        Clear();

        var presentersToAdd = elements.ConvertAll(d =>
            new ToggleViewModel5<DATA>(d, itemPrefab, itemPrefab.height));

        presenters.AddRange(presentersToAdd);

        foreach (var presenter in presenters)
        {
            var local = presenter;
            // Handlers go only on the fresh presenters, because Clear emptied the list first, and
            // each handler captures its own presenter.
            presenter.OnClick += () =>
            {
                HandleItemClick(local);
            };
        }
        listBuilder.SetDirty();
    }

    public void RefreshSelection(ICollection<DATA> selectedElements)
    {
        foreach (var presenter in presenters)
        {
            // A null collection switches every toggle off.
            if (selectedElements == null)
            {
                presenter.Toggle(false);
                continue;
            }
            
            presenter.Toggle(selectedElements.Contains(presenter.data));
        }
    }

    public void SetListBuilderActive(bool value)
    {
        listBuilder.IsActive = value;
    }

    private void HandleItemClick(ToggleViewModel5<DATA> clickedPresenter)
    {
        if (InputHelper.IsAnyShiftPressed)
        {
            // lastClickedPresenter is still null before the first click and is passed on as it is.
            UIHelperShared.ShiftToggle(presenters, lastClickedPresenter, clickedPresenter,
                out var toggledPresenters, out var toggle);

            foreach (var presenter in toggledPresenters)
            {
                presenter.Toggle(toggle);
            }
        }
        else
        {
            bool newValue = !clickedPresenter.IsToggled;
            clickedPresenter.Toggle(newValue);;
        }

        // Both branches record the clicked item as the anchor for the next Shift-click.
        lastClickedPresenter = clickedPresenter;
    }

    private void HandleFilterValueChanged()
    {
        presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
        listBuilder.SetDirty();
    }

    private void HandleOkBtnClick()
    {
        OnSelectionDone?.Invoke();
    }

    public void Clear()
    {
        if(filterView != null)
            filterView.Clear();

        // Views are released before the list is emptied, and the builder is left inactive, so
        // after Refresh callers reactivate it with SetListBuilderActive.
        listBuilder.Release();
        presenters.Clear();
        listBuilder.IsActive = false;
    }

    public List<DATA> GetSelectedItems()
    {
        var result = new List<DATA>();

        foreach (var presenter in presenters)
        {
            if(presenter.IsToggled)
                result.Add(presenter.data);
        }

        return result;
    }
}
