/*
 * Provides a single-choice dropdown of operations. Refresh rebuilds the rows from a list and
 * clears the selection; toggleHolder holds the chosen row and current exposes its data. A click or
 * Enter sets the selection, collapses the dropdown and raises OnUserSelectedItem, while
 * TrySetSelection changes the selection silently. A language change redraws the rows and the value
 * caption.
 */
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using Localization;

public class OperationPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    /// <summary>
    /// Every row gets an empty groupId, so all operations sit in one group, and the list is created
    /// without a delimiter factory.
    /// </summary>
    private class OpPresenter : SelectableToggleablePresenter<DropdownItemSimple, OpData>, IToggleablePresenterInGroup
    {
        public event Action OnBeginHover;
        public event Action OnEndHover;

        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public OpPresenter(OpData model, DropdownItemSimple prefab)
            :base(model, prefab, prefab.height)
        {
            groupId = string.Empty;
        }

        /// <summary>
        /// Public entry to the protected redraw; the redraw reads data.Caption again, so the
        /// caption in the new language is shown.
        /// </summary>
        public void RefreshLocale()
        {
            RefreshView();
        }

        protected override void RefreshView()
        {
            if(View != null)
                View.Refresh(data.Caption, IsSelected, IsToggled);
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();
            View.OnBeginHover += View_OnBeginHover;
            View.OnEndHover += View_OnEndHover;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnBeginHover -= View_OnBeginHover;
            View.OnEndHover -= View_OnEndHover;
        }

        private void View_OnBeginHover()
        {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover()
        {
            OnEndHover?.Invoke();
        }
    }

    [SerializeField] private PropertyConditionDropdown dropdown;
    [SerializeField] private DropdownItemSimple itemPrefab;
    [SerializeField] private CustomHeightListBuilder5 listBuilder;

    private GroupsListGeneric<OpPresenter> itemsList;
    private List<OpPresenter> presenters = new List<OpPresenter>();
    private ToggleHolder<OpPresenter> toggleHolder = new ToggleHolder<OpPresenter>();
    private IToggleConsumer itemsListConsumer => itemsList;

    public OpData current => toggleHolder.current?.data;
    public event Action<OpData> OnUserSelectedItem;
    public event Action OnInteracted;

    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        itemPrefab.CreatePool(1);

        itemsList = new GroupsListGeneric<OpPresenter>(listBuilder, null);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
        // Runs with the still empty presenter list, so the list starts empty until Refresh is
        // called.
        TryRefreshItems();
        LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
    }

    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    public void SetInteractable(bool value)
    {
        dropdown.Interactable = value;
    }

    /// <summary>
    /// Old rows are dropped and the selection is reset to null, so it never points at a row that is
    /// no longer listed.
    /// </summary>
    public void Refresh(List<OpData> operations)
    {
        presenters.Clear();
        foreach(OpData data in operations)
        {
            OpPresenter presenter = new OpPresenter(data, itemPrefab);
            presenter.OnClick += () => HandleItemClick(presenter);
            presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
            presenter.OnEndHover += () => HandleItemEndHover(presenter);
            presenters.Add(presenter);
        }

        TryRefreshItems();
        SetSelection(null);
    }

    /// <summary>
    /// Matches by == on the data; no match or null clears the selection, and no event is raised.
    /// </summary>
    public void TrySetSelection(OpData data)
    {
        var preset = presenters.FirstOrDefault(x => x.data == data);
        SetSelection(preset);
    }

    private void TryRefreshItems()
    {
        // Guards calls made before Awake has created itemsList.
        if(itemsList != null)
        {
            float height = listBuilder.GetHeightForXElementsSameHeight(presenters.Count, itemPrefab.height);
            dropdown.SetPreferredContentHeight(height);
            itemsList.FullRefresh(presenters);
        }
    }

    /// <summary>
    /// The caption is updated only when toggleHolder reports a change.
    /// </summary>
    private void SetSelection(OpPresenter presenter)
    {
        bool isChanged = toggleHolder.Set(presenter);
        if(isChanged)
        {
            RefreshValueCaption();
        }
    }

    private void RefreshLocale()
    {
        foreach(OpPresenter presenter in presenters)
        {
            presenter.RefreshLocale();
        }

        RefreshValueCaption();
    }

    private void RefreshValueCaption()
    {
        dropdown.SetValueCaption(toggleHolder.current?.data?.Caption);
    }

    private void HandleItemClick(OpPresenter presenter)
    {
        SetSelection(presenter);
        DispatchUserSelection(presenter);
    }

    private void HandleItemBeginHover(OpPresenter presenter)
    {
        itemsList.SelectSpecificPresenterPassive(presenter);
    }

    private void HandleItemEndHover(OpPresenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    /// <summary>
    /// Enter with no toggled row does nothing.
    /// </summary>
    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<OpPresenter>> toggledItems)
    {
        ToggleDataStruct<OpPresenter> toggledItem = toggledItems.FirstOrDefault(x => x.IsToggled);
        OpPresenter presenter = toggledItem.data;
        if (presenter == null)
        {
            return;
        }
        SetSelection(presenter);
        DispatchUserSelection(presenter);
    }

    private void DispatchUserSelection(OpPresenter presenter)
    {
        dropdown.Expanded = false;
        OnUserSelectedItem?.Invoke(presenter.data);
    }

    private void Dropdown_OnExpandedChanged()
    {
        listBuilder.IsActive = dropdown.Expanded;
        if(dropdown.Expanded)
            OnInteracted?.Invoke();
    }

    /*    IConsumer        */
    public bool IsActive => dropdown.Expanded;

    /// <summary>
    /// Unlike CategoryPicker, input goes only to the list, not to the dropdown.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Operation Picker");
        itemsListConsumer.Fill(log);
    }
}
