/*
 * Drives a property dropdown: it builds one presenter per property, places each in a Recent,
 * item-pair or normal group, and hands them to a grouped list inside the dropdown. Callers fill it
 * through Refresh, narrow it through ProcessFilter, or empty it through Clear and
 * ClearListAndRefresh. The presenters list is the shared state behind selection toggling,
 * filtering and height sizing. Typing in the dropdown raises OnSearchRequest, but only while
 * expanded. A click or Enter collapses the dropdown and raises OnItemSelect. Awake must run before
 * any of these calls, because it creates the grouped list.
 */
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Group = ui.groups_list.Group;

public class PropertyPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    [Serializable]
    public class Parameters
    {
        public int SearchRequestCharacterThreshold => searchRequestCharacterThreshold;
        public float SearchRequestDelaySeconds => searchRequestDelaySeconds;

        /// <summary>
        /// The inspector range is 1 to 5 characters; the loader compares the search string length
        /// against this value.
        /// </summary>
        [SerializeField, Range(1, 5)]
        private int searchRequestCharacterThreshold = 3;
        /// <summary>
        /// Seconds to wait after typing before a search runs, limited to 0 to 5 in the inspector.
        /// </summary>
        [SerializeField, Range(0, 5)]
        private float searchRequestDelaySeconds = 0.3f;
    }

    /// <summary>
    /// One row of the list; it carries its group id and caption and re-raises the view's hover
    /// events.
    /// </summary>
    public class Presenter : SelectableToggleablePresenter<DropdownItemSimple, PropertyData>, IToggleablePresenterInGroup
    {
        public string groupId { get; set; } 
        public string orderInGroup { get; set; } 

        private string caption;

        public event Action OnBeginHover;
        public event Action OnEndHover;

        public Presenter(string groupId, DropdownItemSimple prefab, PropertyData property, bool showAsPair) : base(property, prefab, prefab.height)
        {
            this.groupId = groupId;
            // With showAsPair, the caption reads "Category -> Property", so rows from search
            // results show their category.
            caption = showAsPair ? String.Format("{0} -> {1}", property.Category.Caption, property.Caption) : property.Caption;
            // Joins caption, attribute name and value type with two spaces. Two properties with
            // the same caption still get different keys when their attribute or type differs.
            orderInGroup = String.Format("{0}  {1}  {2}", caption, property.Attribute.name, property.ValueType);
        }

        protected override void RefreshView()
        {
            if (View != null)
                View.Refresh(caption, IsSelected, IsToggled);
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

    public PropertyData current { get; private set; }

    public event Action<bool> OnExpandedChanged;
    public event Action<PropertyData> OnItemSelect;
    public event Action<string> OnSearchRequest;
    public event Action OnInteracted;

    public Parameters Params => parameters;

    [SerializeField]
    private Parameters parameters;

    [SerializeField]
    private PropertyConditionDropdown dropdown;
    [SerializeField]
    private DropdownItemSimple itemPrefab;
    [SerializeField]
    private SceneScreen5Delimiter delimiterPrefab;
    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// Group ids for recently used properties, item-pair properties and all other properties.
    /// </summary>
    private const string RecentGroupId = "_R";
    private const string ItemPairsGroupId = "I";
    private const string NormalGroupId = "N";

    private GroupsListGeneric<Presenter> itemsList;
    private List<Presenter> presenters = new List<Presenter>();

    private IToggleConsumer itemsListConsumer => itemsList;

    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;

        // Pre-creates one pooled row instance.
        itemPrefab.CreatePool(1);

        // The same natural-order comparer instance is passed for both comparer arguments of the
        // grouped list.
        var comparer = new aux.NaturalOrderComparer();
        itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, comparer, comparer, false);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
        // The three groups are registered here, once. Refresh only assigns presenters to these
        // ids.
        itemsList.SetGroup(PropertyPicker.RecentGroupId, new Group(PropertyPicker.RecentGroupId, "Recent"), false, false);
        itemsList.SetGroup(PropertyPicker.ItemPairsGroupId, new Group(PropertyPicker.ItemPairsGroupId, null), false, false);
        itemsList.SetGroup(PropertyPicker.NormalGroupId, new Group(PropertyPicker.NormalGroupId, null), false, false);
        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
    }

    public void ShowLoading(bool isLoading = true)
    {
        dropdown.SetLoading(isLoading);
    }

    public void ShowSearchHint(string caption)
    {
        dropdown.SetSearchHint(caption);
    }

    public void Select(PropertyData property)
    {
        // The selection is stored even when no presenter matches, so rows added later by
        // AddPresenter toggle against it.
        current = property;

        foreach (var presenter in presenters)
        {
            presenter.Toggle(presenter.data.IsSame(current));
        }

        // A null property leaves the dropdown's value caption null.
        var caption = current?.Caption;
        dropdown.SetValueCaption(caption);
    }

    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Passing true resets the dropdown's cached preferred height. Passing false sets it to 0,
    /// which empties the list while a search is pending.
    /// </summary>
    public void ClearListAndRefresh(bool resetCachedHeight)
    {
        presenters.Clear();
        if(resetCachedHeight)
        {
            dropdown.ResetPreferredContentHeight();
        }
        else
        {
            dropdown.SetPreferredContentHeight(0);
        }
        itemsList.FullRefresh(presenters, true);
    }

    public void Clear()
    {
        // Resets the search text, the loading indicator and the hint, then empties the list and
        // resets its cached height.
        dropdown.ClearSearch(true);
        dropdown.SetLoading(false);
        dropdown.SetSearchHint(null);
        ClearListAndRefresh(true);
    }

    public void ProcessFilter(string value)
    {
        // An empty filter shows every row. A non-empty filter hides all Recent rows and any other
        // row whose Caption does not match the wildcard pattern, ignoring case.
        Regex regex = null;
        if (!string.IsNullOrEmpty(value))
        {
            regex = aux.TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
        }

        foreach (var presenter in presenters)
        {
            if (string.IsNullOrEmpty(value))
                presenter.isFiltered = false;
            else
                presenter.isFiltered = presenter.groupId == RecentGroupId || regex?.IsMatch(presenter.data.Caption) == false;
        }

        // Height is recomputed from the rows that remain visible before the list reorders.
        RefreshDropdownHeightByPresenters();
        itemsList.ReOrder();
    }

    /// <summary>
    /// Rows for allProperties are added first and Recent rows after them. A property can therefore
    /// appear twice: once in Recent and once in its own group.
    /// </summary>
    public void Refresh(List<PropertyData> allProperties, List<PropertyData> recentProperties = null, bool showAsPair = false)
    {
        presenters.Clear();
        dropdown.SetLoading(false);

        foreach (var property in allProperties)
        {
            // Item pairs only exist in search results (showAsPair), and only for categories
            // flagged IsForceRecent. Everything else goes to the normal group.
            var groupId = showAsPair && property.Category.IsForceRecent ? ItemPairsGroupId : NormalGroupId;
            AddPresenter(property, groupId, showAsPair);
        }

        if(recentProperties != null)
        {
            foreach (var property in recentProperties)
            {
                AddPresenter(property, RecentGroupId, showAsPair);
            }
        }

        RefreshDropdownHeightByPresenters();

        itemsList.FullRefresh(presenters, true);
    }

    private IDelimeterInGroup GetDelimeter()
    {
        return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
    }

    /// <summary>
    /// Recent delimiters are measured in their overridden state, and only the normal group's
    /// delimiter draws a line.
    /// </summary>
    private float GetDelimiterHeight(string groupId)
    {
        var isOverriden = groupId == RecentGroupId;
        var shouldShowLine = CheckShouldShowDelimiterLine(groupId);
        return delimiterPrefab.GetHeightByState(isOverriden, shouldShowLine);
    }

    private bool CheckShouldShowDelimiterLine(string groupId)
    {
        return groupId == NormalGroupId;
    }

    private Presenter AddPresenter(PropertyData property, string groupId, bool showAsPair)
    {
        var presenter = new Presenter(groupId, itemPrefab, property, showAsPair);
        // The new row starts toggled when its property matches the current selection.
        presenter.Toggle(property.IsSame(current));

        // The lambdas capture the presenter, so handlers know which row raised the event.
        presenter.OnClick += () => HandleItemClick(presenter);
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);

        presenters.Add(presenter);
        return presenter;
    }

    /// <summary>
    /// Computes the dropdown height from the visible rows: the rows' height plus one delimiter per
    /// visible non-empty group. The normal group's delimiter counts only when Recent or pairs rows
    /// are also visible. For example, 2 Recent, 0 pairs and 5 normal rows give the height of 7 rows
    /// plus the Recent and normal delimiter heights. With only normal rows, no delimiter height is
    /// added.
    /// </summary>
    private void RefreshDropdownHeightByPresenters()
    {
        int normalGroupCount = 0;
        int pairsGroupCount = 0;
        int recentGroupCount = 0;

        foreach (var presenter in presenters)
        {
            if (presenter.isFiltered)
                continue;

            if (presenter.groupId == NormalGroupId)
            {
                normalGroupCount++;
                continue;
            }

            if (presenter.groupId == RecentGroupId)
            {
                recentGroupCount++;
                continue;
            }

            if (presenter.groupId == ItemPairsGroupId)
            {
                pairsGroupCount++;
                continue;
            }

        }

        float delimiterHeightSum = 0;

        if (recentGroupCount > 0)
        {
            delimiterHeightSum += GetDelimiterHeight(RecentGroupId);
        }

        if (pairsGroupCount > 0)
        {
            delimiterHeightSum += GetDelimiterHeight(ItemPairsGroupId);
        }

        if (normalGroupCount > 0)
        {
            if (recentGroupCount > 0 || pairsGroupCount > 0)
            {
                delimiterHeightSum += GetDelimiterHeight(NormalGroupId);
            }
        }

        var countInAllGroups = normalGroupCount + recentGroupCount + pairsGroupCount;
        var contentHeight = listBuilder.GetHeightForXElementsSameHeight(countInAllGroups, itemPrefab.height) + delimiterHeightSum;
        dropdown.SetPreferredContentHeight(contentHeight);
    }

    /// <summary>
    /// Collapses first, then reports the row's data. A null presenter reports null.
    /// </summary>
    private void DispatchSelection(Presenter presenter)
    {
        dropdown.Expanded = false;
        OnItemSelect?.Invoke(presenter?.data);
    }

    private void HandleItemClick(Presenter presenter)
    {
        DispatchSelection(presenter);
    }

    private void HandleItemBeginHover(Presenter presenter)
    {
        // Hovering marks the row as passively selected in the list, without toggling it.
        itemsList.SelectSpecificPresenterPassive(presenter, false);
    }

    private void HandleItemEndHover(Presenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems)
    {
        // When no entry is toggled, FirstOrDefault yields a default struct, so a null presenter
        // reaches DispatchSelection and null is reported.
        var firstSelected = toggledItems.FirstOrDefault(x => x.IsToggled);
        DispatchSelection(firstSelected.data);
    }

    private void Dropdown_OnExpandedChanged()
    {
        // The list builder is active only while the dropdown is open.
        listBuilder.IsActive = dropdown.Expanded;
        OnExpandedChanged?.Invoke(dropdown.Expanded);

        if (dropdown.Expanded)
        {
            OnInteracted?.Invoke();
        }
    }

    private void Dropdown_OnFilterValueChanged(string value)
    {
        // Filter changes while collapsed, such as those caused by Clear, do not produce search
        // requests.
        if (dropdown.Expanded)
        {
            OnSearchRequest?.Invoke(value);
        }
    }

    public bool IsActive => dropdown.Expanded;

    /// <summary>
    /// Input goes to the dropdown first, then to the item list.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        dropdown.Consume(inputData);
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Property Picker");
        dropdown.Fill(log);
        itemsListConsumer.Fill(log);
    }
}
