/*
 * Presents one stamp category in a list, owning a presenter for each of its stamps. The
 * constructor copies create data (prefabs, layout, view mode, multi-select flag, child factory)
 * and calls RefreshData. Toggle methods change state and call RefreshView, and view and layout
 * mode changes are pushed to each child first. View events are passed on as presenter events while
 * subscribed. ReleaseWithChildren tears down the category and its children together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ui6;
using vim;

/// <summary>
/// Parameter bag for the presenter constructor; createFunc builds each child STAMP_PRESENTER.
/// </summary>
public class StampCategoryPresenterCreateData<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA>
    where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA>
    where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    public CATEGORY_DATA categoryData;
    public StampCategoryView categoryPrefab;
    public StampTypeView stampPrefab;
    public StampListMode layoutMode;
    public ManageStampsUI.ViewMode viewMode;
    public bool isMultiselected;
    public Func<StampTypePresenterCreateData<STAMP_DATA>, STAMP_PRESENTER> createFunc;
}

public abstract partial class StampCategoryPresenter<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> : Presenter<StampCategoryView>, IStampListElement
    where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA>
    where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA>
    where STAMP_DATA : IStampDataForList
{
    //create data
    StampTypeView stampPrefab;

    StampListMode layoutMode;

    ManageStampsUI.ViewMode viewMode;

    /// <summary>
    /// Set through ITogglable; kept apart from highlight and multi-select.
    /// </summary>
    bool isSelected; //UI
    bool isHighlighted;

    /// <summary>
    /// Category-level check state. Unchecking any child through ToggleStampMultiSelect clears it.
    /// </summary>
    bool isMultiSelected;

    //events
    public event Action OnClick;
    public event Action OnTriangleClick;

    public abstract MarkerPreset TryGetCategoryData();

    public event Action OnMultiselectClick;
    public event Action<STAMP_PRESENTER> OnStampClick;
    public event Action<STAMP_PRESENTER> OnStampMultiselectClick;
    public event Action<PointerEventData, STAMP_PRESENTER> OnStampPointerDownWasOccurred;
    public event Action<PointerEventData, STAMP_PRESENTER> OnStampPointerUpWasOccurred;
    public event Action<CATEGORY_DATA> OnDropWasOccurred;
    public event Action OnReadyToDropWasOccurred;
    public event Action OnBrokenClick;
    public event Action<STAMP_PRESENTER> OnStampBrokenClick;

    Func<StampTypePresenterCreateData<STAMP_DATA>, STAMP_PRESENTER> createFunc;

    public CATEGORY_DATA category { get; private set; }
    public string id => category.id;

    /// <summary>
    /// Public list that Get and Count index into; ReleaseWithChildren empties it.
    /// </summary>
    public List<STAMP_PRESENTER> stampPresenters = new List<STAMP_PRESENTER>();

    public int Order { get; set; }
    public bool isExist { get; set; }

    public StampCategoryPresenter(StampCategoryPresenterCreateData<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> createData)
        : base(createData.categoryPrefab)
    {
        this.stampPrefab = createData.stampPrefab;

        this.layoutMode = createData.layoutMode;

        this.viewMode = createData.viewMode;

        this.isMultiSelected = createData.isMultiselected;

        this.createFunc = createData.createFunc;

        RefreshData(createData.categoryData);
    }

    /// <summary>
    /// Compares ids only, so two data objects with the same id count as the same category.
    /// </summary>
    public bool IsThisCategoryHolder(CATEGORY_DATA category)
    {
        return this.category.id == category.id;
    }

    public bool IsMultiSelected => isMultiSelected;

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Returns early when unchanged, so RefreshView runs only on a real change; ToggleHighlight
    /// does the same.
    /// </summary>
    public void ToggleOpen(bool open)
    {
        if (IsOpen == open)
        {
            return;
        }

        IsOpen = open;

        RefreshView();
    }

    public void ToggleHighlight(bool value)
    {
        if (isHighlighted == value)
        {
            return;
        }

        isHighlighted = value;
        RefreshView();
    }

    public STAMP_PRESENTER TryGetStampById(string id)
    {
        return this.stampPresenters.Find(stampPresenter => stampPresenter.stamp.id == id);
    }

    /// <summary>
    /// Has no early return, so it always refreshes. applyToChildren copies the new flag to every
    /// child.
    /// </summary>
    public void ToggleMultiSelect(bool multiselect, bool applyToChildren)
    {
        isMultiSelected = multiselect;

        if (applyToChildren)
        {
            foreach (var stampPresenter in this.stampPresenters)
            {
                stampPresenter.ToggleMultiSelect(isMultiSelected);
            }
        }

        RefreshView();
    }

    /// <summary>
    /// A presenter not in this category is left untouched, but the view still refreshes. Unchecking
    /// a child clears the category flag; checking one never sets it, even when every child ends up
    /// checked.
    /// </summary>
    public void ToggleStampMultiSelect(STAMP_PRESENTER stamp, bool multiselect)
    {
        if (stampPresenters.Contains(stamp))
        {
            stamp.ToggleMultiSelect(multiselect);

            if (!multiselect && isMultiSelected)
            {
                isMultiSelected = false;
            }
        }

        RefreshView();
    }

    /// <summary>
    /// Pushes the mode to every child before refreshing this category's own view; RefreshLayoutMode
    /// works the same way.
    /// </summary>
    public void RefreshViewMode(ManageStampsUI.ViewMode viewMode)
    {
        this.viewMode = viewMode;
        foreach (var stampPresenter in this.stampPresenters)
        {
            stampPresenter.RefreshViewMode(viewMode);
        }

        RefreshView();
    }

    public void RefreshLayoutMode(StampListMode layoutMode)
    {
        this.layoutMode = layoutMode;

        foreach (var stampPresenter in this.stampPresenters)
        {
            stampPresenter.RefreshMode(layoutMode);
        }

        RefreshView();
    }

    #region ITogglable

    void ITogglable.Toggle(bool on)
    {
        isSelected = on;
        RefreshView();
    }

    bool IHasToggleState.IsToggled => isSelected;

    #endregion

    #region view

    /// <summary>
    /// Must match UnsubscribeFromView handler for handler, or view events keep firing into a
    /// released presenter.
    /// </summary>
    protected override void SubscribeForView()
    {
        View.OnClick += View_OnClick;
        View.OnTriangleClick += View_OnTriangleClick;
        View.OnMultiselectClick += View_OnMultiselectClick;
        View.OnDrop += OnDropWasOccurredHandler;
        View.OnReadyToDrop += OnReadyToDropWasOccurredHandler;
        View.OnBrokenClick += FireOnBrokenClick;

    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= View_OnClick;
        View.OnTriangleClick -= View_OnTriangleClick;
        View.OnMultiselectClick -= View_OnMultiselectClick;
        View.OnDrop -= OnDropWasOccurredHandler;
        View.OnReadyToDrop -= OnReadyToDropWasOccurredHandler;
        View.OnBrokenClick -= FireOnBrokenClick;
    }

    void StampModel_OnClick(STAMP_PRESENTER stampPresenter)
    {
        this.OnStampClick?.Invoke(stampPresenter);
    }

    void StampModel_OnMultiselectClick(STAMP_PRESENTER stampPresenter)
    {
        this.OnStampMultiselectClick?.Invoke(stampPresenter);
    }

    void StampModel_OnPointerDownWasOccurred(PointerEventData eventData, STAMP_PRESENTER stampPresenter)
    {
        this.OnStampPointerDownWasOccurred?.Invoke(eventData, stampPresenter);
    }

    void StampModel_OnPointerUpWasOccurred(PointerEventData eventData, STAMP_PRESENTER stampPresenter)
    {
        this.OnStampPointerUpWasOccurred?.Invoke(eventData, stampPresenter);
    }

    void OnDropWasOccurredHandler()
    {
        this.OnDropWasOccurred?.Invoke(this.category);
    }

    void OnReadyToDropWasOccurredHandler()
    {
        this.OnReadyToDropWasOccurred?.Invoke();
    }

    void View_OnTriangleClick()
    {
        OnTriangleClick?.Invoke();
    }

    void View_OnClick()
    {
        OnClick?.Invoke();
    }

    void View_OnMultiselectClick()
    {
        OnMultiselectClick?.Invoke();
    }

    void FireOnBrokenClick()
    {
        OnBrokenClick?.Invoke();
    }

    void FireOnStampBrokenClick(STAMP_PRESENTER stampPresenter)
    {
        OnStampBrokenClick?.Invoke(stampPresenter);
    }

    /// <summary>
    /// Defaults to false; subclasses override it to show the broken state.
    /// </summary>
    protected virtual bool CheckNeedShowBroken()
    {
        return false;
    }

    #endregion

    #region release

    /// <summary>
    /// Releases itself, then each child, then clears the list, so Count becomes 0.
    /// </summary>
    public void ReleaseWithChildren()
    {
        base.Release();
        stampPresenters.ForEach(s =>
        {
            s.Release();
        });
        stampPresenters.Clear();
    }
    #endregion

    /// <summary>
    /// Sorts ascending by Order; for example, orders 2 and 5 give a negative result, so 2 comes
    /// first.
    /// </summary>
    static int CompareElements(STAMP_PRESENTER x, STAMP_PRESENTER y)
    {
        return x.Order.CompareTo(y.Order);
    }


    /// <summary>
    /// Has no bounds check: List throws ArgumentOutOfRangeException for an invalid i.
    /// </summary>
    public IStampListElement Get(int i)
    {
        return stampPresenters[i];
    }

    public int Count => stampPresenters.Count;

    /// <summary>
    /// A category is not a stamp, so this always returns null.
    /// </summary>
    public MarkerPreset TryGetStampData()
    {
        return null;
    }
}
